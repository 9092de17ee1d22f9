using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using Path = System.Windows.Shapes.Path;

namespace InRef.Controls;

/// <summary>
/// The shared look of editor popups and tool flyouts: a rounded surface with a drop shadow, drawn
/// inside a transparent shadow margin so the shadow is not clipped, and an optional anchor tail on
/// the side facing the element the popup belongs to. ResolvedPlacement says where the popup sits
/// relative to that element, and AnchorTailOffset moves the tail along its side from the centre.
/// </summary>
public class EditorPopupChrome : ContentControl
{
    private const double TailSize = 7;

    public static readonly DependencyProperty CornerRadiusProperty = DependencyProperty.Register(
        nameof(CornerRadius), typeof(CornerRadius), typeof(EditorPopupChrome), new PropertyMetadata(new CornerRadius(6)));

    public static readonly DependencyProperty ShadowMarginProperty = DependencyProperty.Register(
        nameof(ShadowMargin), typeof(Thickness), typeof(EditorPopupChrome), new PropertyMetadata(new Thickness(12)));

    public static readonly DependencyProperty ShowAnchorTailProperty = DependencyProperty.Register(
        nameof(ShowAnchorTail), typeof(bool), typeof(EditorPopupChrome), new PropertyMetadata(false, OnTailChanged));

    public static readonly DependencyProperty ResolvedPlacementProperty = DependencyProperty.Register(
        nameof(ResolvedPlacement), typeof(PlacementMode), typeof(EditorPopupChrome), new PropertyMetadata(PlacementMode.Bottom, OnTailChanged));

    public static readonly DependencyProperty AnchorTailOffsetProperty = DependencyProperty.Register(
        nameof(AnchorTailOffset), typeof(double), typeof(EditorPopupChrome), new PropertyMetadata(0d, OnTailChanged));

    static EditorPopupChrome()
    {
        TemplateProperty.OverrideMetadata(typeof(EditorPopupChrome), new FrameworkPropertyMetadata(CreateTemplate()));
    }

    public EditorPopupChrome()
    {
        SetResourceReference(CornerRadiusProperty, "Token.CornerRadius.Popup");
        SetResourceReference(BackgroundProperty, "Brush.PanelBg");
        SetResourceReference(BorderBrushProperty, "Brush.Border");
        BorderThickness = new Thickness(1);
        Padding = new Thickness(4);
        SizeChanged += (_, _) => UpdateTail();
    }

    public CornerRadius CornerRadius
    {
        get => (CornerRadius)GetValue(CornerRadiusProperty);
        set => SetValue(CornerRadiusProperty, value);
    }

    public Thickness ShadowMargin
    {
        get => (Thickness)GetValue(ShadowMarginProperty);
        set => SetValue(ShadowMarginProperty, value);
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

    /// <summary>The visible rounded surface that holds the content.</summary>
    public Border? Surface { get; private set; }

    /// <summary>The element behind the surface that carries the drop shadow.</summary>
    public Border? ShadowHost { get; private set; }

    public FrameworkElement? AnchorTail { get; private set; }

    public override void OnApplyTemplate()
    {
        base.OnApplyTemplate();
        Surface = GetTemplateChild("PART_Surface") as Border;
        ShadowHost = GetTemplateChild("PART_ShadowHost") as Border;
        AnchorTail = GetTemplateChild("PART_AnchorTail") as FrameworkElement;
        UpdateTail();
    }

    private static void OnTailChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) => ((EditorPopupChrome)d).UpdateTail();

    /// <summary>
    /// The tail sits on the surface side facing the anchor: below the surface for a popup placed
    /// above its element (Top), above it for Bottom, and on the left or right edge for Right or
    /// Left, pointing outwards.
    /// </summary>
    private void UpdateTail()
    {
        if (AnchorTail is not Path tail)
        {
            return;
        }

        tail.Visibility = ShowAnchorTail ? Visibility.Visible : Visibility.Collapsed;
        Thickness margin = ShadowMargin;
        double width = ActualWidth - margin.Left - margin.Right;
        double height = ActualHeight - margin.Top - margin.Bottom;
        double centerX = margin.Left + (width / 2) + (ResolvedPlacement is PlacementMode.Top or PlacementMode.Bottom ? AnchorTailOffset : 0);
        double centerY = margin.Top + (height / 2) + (ResolvedPlacement is PlacementMode.Left or PlacementMode.Right ? AnchorTailOffset : 0);
        (Point tip, Point a, Point b) = ResolvedPlacement switch
        {
            PlacementMode.Top => (new Point(centerX, margin.Top + height + TailSize), new Point(centerX - TailSize, margin.Top + height), new Point(centerX + TailSize, margin.Top + height)),
            PlacementMode.Right => (new Point(margin.Left - TailSize, centerY), new Point(margin.Left, centerY - TailSize), new Point(margin.Left, centerY + TailSize)),
            PlacementMode.Left => (new Point(margin.Left + width + TailSize, centerY), new Point(margin.Left + width, centerY - TailSize), new Point(margin.Left + width, centerY + TailSize)),
            _ => (new Point(centerX, margin.Top - TailSize), new Point(centerX - TailSize, margin.Top), new Point(centerX + TailSize, margin.Top))
        };
        tail.Data = new PathGeometry(new[]
        {
            new PathFigure(a, new PathSegment[] { new LineSegment(tip, true), new LineSegment(b, true) }, true)
        });
    }

    private static ControlTemplate CreateTemplate()
    {
        FrameworkElementFactory root = new(typeof(Grid));

        FrameworkElementFactory shadow = new(typeof(Border), "PART_ShadowHost");
        shadow.SetValue(FrameworkElement.MarginProperty, new TemplateBindingExtension(ShadowMarginProperty));
        shadow.SetValue(Border.CornerRadiusProperty, new TemplateBindingExtension(CornerRadiusProperty));
        shadow.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(BackgroundProperty));
        shadow.SetValue(UIElement.EffectProperty, new DropShadowEffect
        {
            Color = Colors.Black,
            Direction = 270,
            BlurRadius = 10,
            ShadowDepth = 6,
            Opacity = 0.42
        });
        root.AppendChild(shadow);

        FrameworkElementFactory tail = new(typeof(Path), "PART_AnchorTail");
        tail.SetValue(Shape.FillProperty, new TemplateBindingExtension(BackgroundProperty));
        tail.SetValue(Shape.StrokeProperty, new TemplateBindingExtension(BorderBrushProperty));
        tail.SetValue(Shape.StrokeThicknessProperty, 1d);
        tail.SetValue(UIElement.VisibilityProperty, Visibility.Collapsed);
        root.AppendChild(tail);

        FrameworkElementFactory surface = new(typeof(Border), "PART_Surface");
        surface.SetValue(FrameworkElement.MarginProperty, new TemplateBindingExtension(ShadowMarginProperty));
        surface.SetValue(Border.CornerRadiusProperty, new TemplateBindingExtension(CornerRadiusProperty));
        surface.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(BackgroundProperty));
        surface.SetValue(Border.BorderBrushProperty, new TemplateBindingExtension(BorderBrushProperty));
        surface.SetValue(Border.BorderThicknessProperty, new TemplateBindingExtension(BorderThicknessProperty));
        surface.SetValue(Border.PaddingProperty, new TemplateBindingExtension(PaddingProperty));
        surface.AppendChild(new FrameworkElementFactory(typeof(ContentPresenter)));
        root.AppendChild(surface);

        return new ControlTemplate(typeof(EditorPopupChrome)) { VisualTree = root };
    }
}
