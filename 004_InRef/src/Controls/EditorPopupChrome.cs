/*
 * Draws a popup body as three parts of one code-built Grid: a border that casts the drop shadow,
 * the surface that holds the content, and a triangular tail. The Grid's margin is bound to
 * ShadowMargin so the blur has room inside the chrome's own bounds. OnApplyTemplate fetches the
 * three named parts. Any change to ShowAnchorTail, ResolvedPlacement or AnchorTailOffset calls
 * UpdateTail, which rebuilds the tail path for the current side and pushes the surface and shadow
 * away from that edge by the tail's height. Until the parts exist that call does nothing, so
 * OnApplyTemplate repeats it.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using Path = System.Windows.Shapes.Path;

namespace InRef.Controls;

/// <summary>
/// The shared look of editor popups and flyouts: a rounded surface over a drop shadow, with an
/// optional tail that points from the surface towards the element the popup is anchored to.
/// ResolvedPlacement is the side of the target the popup sits on (Top: the popup is above the
/// target, so the tail hangs from the surface's bottom edge); AnchorTailOffset moves the tail
/// along that edge from its centre.
/// </summary>
public class EditorPopupChrome : ContentControl
{
    /// <summary>
    /// TailWidth runs along the edge the tail sits on and TailHeight sticks out from it; TailHeight
    /// is also the margin UpdateTail opens between the Grid edge and the surface so the tail fits
    /// in that gap.
    /// </summary>
    private const double TailWidth = 19.0;
    private const double TailHeight = 9.0;

    /// <summary>
    /// All three tail properties share OnTailPropertyChanged, so changing any one of them redraws
    /// the tail from the current values of all three.
    /// </summary>
    public static readonly DependencyProperty ShowAnchorTailProperty = DependencyProperty.Register(
        nameof(ShowAnchorTail), typeof(bool), typeof(EditorPopupChrome),
        new PropertyMetadata(false, OnTailPropertyChanged));

    public static readonly DependencyProperty ResolvedPlacementProperty = DependencyProperty.Register(
        nameof(ResolvedPlacement), typeof(PlacementMode), typeof(EditorPopupChrome),
        new PropertyMetadata(PlacementMode.Bottom, OnTailPropertyChanged));

    public static readonly DependencyProperty AnchorTailOffsetProperty = DependencyProperty.Register(
        nameof(AnchorTailOffset), typeof(double), typeof(EditorPopupChrome),
        new PropertyMetadata(0.0, OnTailPropertyChanged));

    /// <summary>
    /// Has no change callback; the template's root Grid takes this value through a binding to its
    /// Margin, so every part sits 12 units in from the chrome's edges by default.
    /// </summary>
    public static readonly DependencyProperty ShadowMarginProperty = DependencyProperty.Register(
        nameof(ShadowMargin), typeof(Thickness), typeof(EditorPopupChrome),
        new PropertyMetadata(new Thickness(12.0)));

    /// <summary>
    /// Static field initializers run before the static constructor body, so the template already
    /// exists when the static constructor registers it as the default.
    /// </summary>
    private static readonly ControlTemplate DefaultTemplate = CreateDefaultTemplate();

    static EditorPopupChrome()
    {
        // Every instance gets the shared, sealed template unless a Template is supplied explicitly
        // or by a style.
        TemplateProperty.OverrideMetadata(typeof(EditorPopupChrome), new FrameworkPropertyMetadata(DefaultTemplate));
        // Only the chrome element itself is kept out of keyboard focus; focusable elements inside
        // its content are unaffected.
        FocusableProperty.OverrideMetadata(typeof(EditorPopupChrome), new FrameworkPropertyMetadata(false));
    }

    public EditorPopupChrome()
    {
        // Resource references are set as local values and follow the resource when it is replaced
        // at run time.
        SetResourceReference(BackgroundProperty, "Brush.PanelBg");
        SetResourceReference(BorderBrushProperty, "Brush.Border");
        // With this one-unit border, the tail's one-unit inset in UpdateTail puts the tail's base
        // over the surface's border row where the two meet.
        BorderThickness = new Thickness(1);
    }

    public bool ShowAnchorTail
    {
        get => (bool)GetValue(ShowAnchorTailProperty);
        set => SetValue(ShowAnchorTailProperty, value);
    }

    public PlacementMode ResolvedPlacement
    {
        get => (PlacementMode)GetValue(ResolvedPlacementProperty);
        set => SetValue(ResolvedPlacementProperty, value);
    }

    public double AnchorTailOffset
    {
        get => (double)GetValue(AnchorTailOffsetProperty);
        set => SetValue(AnchorTailOffsetProperty, value);
    }

    /// <summary>Room left around the surface for its shadow.</summary>
    public Thickness ShadowMargin
    {
        get => (Thickness)GetValue(ShadowMarginProperty);
        set => SetValue(ShadowMarginProperty, value);
    }

    /// <summary>The element that carries the drop shadow, behind the surface.</summary>
    public Border? ShadowHost { get; private set; }

    /// <summary>The visible rounded body that holds the content.</summary>
    public Border? Surface { get; private set; }

    /// <summary>The tail pointing at the anchor; collapsed unless ShowAnchorTail.</summary>
    public Path? AnchorTail { get; private set; }

    public override void OnApplyTemplate()
    {
        base.OnApplyTemplate();
        // The as casts leave a part null when a replacement template lacks it or uses another
        // element type; UpdateTail then returns without touching anything.
        ShadowHost = GetTemplateChild("ShadowHost") as Border;
        Surface = GetTemplateChild("Surface") as Border;
        AnchorTail = GetTemplateChild("AnchorTail") as Path;
        UpdateTail();
    }

    private static void OnTailPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) =>
        ((EditorPopupChrome)d).UpdateTail();

    /// <summary>
    /// Places the tail on the surface edge that faces the target and leaves room for it by
    /// pushing the surface and its shadow away from that edge.
    /// </summary>
    private void UpdateTail()
    {
        if (AnchorTail is null || Surface is null || ShadowHost is null)
            return;

        // With no tail the margins go back to zero, so the surface and shadow fill the whole Grid
        // again.
        if (!ShowAnchorTail)
        {
            AnchorTail.Visibility = Visibility.Collapsed;
            Surface.Margin = ShadowHost.Margin = new Thickness(0);
            return;
        }

        double w = TailWidth, h = TailHeight, offset = AnchorTailOffset;
        Thickness bodyMargin;
        Geometry tail;
        // The default branch covers Top and every other PlacementMode value, so any placement that
        // is not Bottom, Left or Right draws the tail on the bottom edge.
        switch (ResolvedPlacement)
        {
            // Invariant formatting keeps w / 2 = 9.5 written with a decimal point, which the path
            // syntax needs under cultures that use a comma.
            case PlacementMode.Bottom:
                // Popup below the target: the tail rises from the top edge.
                tail = Geometry.Parse(FormattableString.Invariant($"M0,{h} L{w / 2},0 L{w},{h} Z"));
                AnchorTail.HorizontalAlignment = HorizontalAlignment.Center;
                AnchorTail.VerticalAlignment = VerticalAlignment.Top;
                // A centred element with a left margin m is centred in the remaining width, so its
                // centre moves by m / 2; doubling the offset moves the tail by exactly offset,
                // e.g. offset 10 gives margin 20 and a tail centre 10 units right of the surface
                // centre. The top inset of 1 puts the base at 1 + 9 = 10, one unit below the
                // surface top at 9.
                AnchorTail.Margin = new Thickness(offset * 2, 1, 0, 0);
                bodyMargin = new Thickness(0, h, 0, 0);
                break;
            case PlacementMode.Left:
                // The popup is left of the target: the triangle's apex is at x = h, pointing right
                // from the surface's right edge.
                tail = Geometry.Parse(FormattableString.Invariant($"M0,0 L{h},{w / 2} L0,{w} Z"));
                AnchorTail.HorizontalAlignment = HorizontalAlignment.Right;
                AnchorTail.VerticalAlignment = VerticalAlignment.Center;
                AnchorTail.Margin = new Thickness(0, offset * 2, 1, 0);
                bodyMargin = new Thickness(0, 0, h, 0);
                break;
            case PlacementMode.Right:
                // The popup is right of the target: the apex is at x = 0, pointing left from the
                // surface's left edge.
                tail = Geometry.Parse(FormattableString.Invariant($"M{h},0 L0,{w / 2} L{h},{w} Z"));
                AnchorTail.HorizontalAlignment = HorizontalAlignment.Left;
                AnchorTail.VerticalAlignment = VerticalAlignment.Center;
                AnchorTail.Margin = new Thickness(1, offset * 2, 0, 0);
                bodyMargin = new Thickness(h, 0, 0, 0);
                break;
            default:
                // Popup above the target: the tail hangs from the bottom edge.
                tail = Geometry.Parse(FormattableString.Invariant($"M0,0 L{w / 2},{h} L{w},0 Z"));
                AnchorTail.HorizontalAlignment = HorizontalAlignment.Center;
                AnchorTail.VerticalAlignment = VerticalAlignment.Bottom;
                // Same centring rule as the Bottom case; the bottom inset of 1 overlaps the
                // surface's bottom border row by one unit.
                AnchorTail.Margin = new Thickness(offset * 2, 0, 0, 1);
                bodyMargin = new Thickness(0, 0, 0, h);
                break;
        }

        // A frozen geometry can no longer change, which lets WPF skip change tracking on it; a new
        // one is parsed on every update.
        tail.Freeze();
        AnchorTail.Data = tail;
        AnchorTail.Visibility = Visibility.Visible;
        // Shadow and surface always get the same margin, so the shadow stays exactly behind the
        // moved surface.
        Surface.Margin = ShadowHost.Margin = bodyMargin;
    }

    private static ControlTemplate CreateDefaultTemplate()
    {
        var root = new FrameworkElementFactory(typeof(Grid));
        // The ShadowMargin band around all parts is where the blur of the shadow is drawn.
        root.SetBinding(MarginProperty, TemplateBinding(ShadowMarginProperty));

        var shadow = new FrameworkElementFactory(typeof(Border), "ShadowHost");
        shadow.SetBinding(Border.BackgroundProperty, TemplateBinding(BackgroundProperty));
        shadow.SetResourceReference(Border.CornerRadiusProperty, "Token.CornerRadius.Popup");
        // The effect sits on a sibling rather than on Surface, so the content presenter is not
        // rendered through the effect.
        shadow.SetValue(EffectProperty, CreateShadow());
        root.AppendChild(shadow);

        var surface = new FrameworkElementFactory(typeof(Border), "Surface");
        surface.SetBinding(Border.BackgroundProperty, TemplateBinding(BackgroundProperty));
        surface.SetBinding(Border.BorderBrushProperty, TemplateBinding(BorderBrushProperty));
        surface.SetBinding(Border.BorderThicknessProperty, TemplateBinding(BorderThicknessProperty));
        surface.SetBinding(Border.PaddingProperty, TemplateBinding(PaddingProperty));
        surface.SetResourceReference(Border.CornerRadiusProperty, "Token.CornerRadius.Popup");
        // Content is clipped to the surface's rectangular bounds.
        surface.SetValue(ClipToBoundsProperty, true);
        var presenter = new FrameworkElementFactory(typeof(ContentPresenter));
        surface.AppendChild(presenter);
        root.AppendChild(surface);

        // Filled with the same Background as the surface, so tail and surface read as one shape.
        var tail = new FrameworkElementFactory(typeof(Path), "AnchorTail");
        tail.SetBinding(Shape.FillProperty, TemplateBinding(BackgroundProperty));
        tail.SetValue(VisibilityProperty, Visibility.Collapsed);
        // Clicks on the tail pass through to whatever lies beneath it.
        tail.SetValue(IsHitTestVisibleProperty, false);
        // Appended last, so the Grid draws the tail over the surface where they overlap.
        root.AppendChild(tail);

        var template = new ControlTemplate(typeof(EditorPopupChrome)) { VisualTree = root };
        // A sealed template cannot be changed, which lets every chrome share this one instance.
        template.Seal();
        return template;
    }

    /// <summary>
    /// A name-path Binding to the templated parent, used in place of a TemplateBinding markup
    /// extension, which a FrameworkElementFactory built in code cannot use.
    /// </summary>
    private static Binding TemplateBinding(DependencyProperty property) =>
        new(property.Name) { RelativeSource = RelativeSource.TemplatedParent };

    private static DropShadowEffect CreateShadow()
    {
        // Direction 270 casts the shadow straight down, offset by ShadowDepth 6 and softened by
        // BlurRadius 10.
        var effect = new DropShadowEffect
        {
            Color = Color.FromArgb(255, 0, 0, 0),
            Direction = 270.0,
            BlurRadius = 10.0,
            ShadowDepth = 6.0,
            Opacity = 0.42
        };
        // Frozen, so the one effect object can be shared by every chrome built from the static
        // template.
        effect.Freeze();
        return effect;
    }
}
