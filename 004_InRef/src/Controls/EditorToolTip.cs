/*
 * A ToolTip subclass that only carries data for its chrome. It exposes content slots typed as
 * object, two brushes and an icon-frame flag, all plain dependency properties with no callbacks,
 * for a style or template to render. Its only behaviour is in the constructor, which gives text
 * under the tooltip a foreground taken from the theme.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace InRef.Controls;

/// <summary>
/// Shared operator tooltip for buttons, status indicators, metric titles, and readouts.
/// It owns only the common chrome; callers provide an optional icon, headline-size title,
/// value, or description without implementing tooltip behavior independently.
/// </summary>
public class EditorToolTip : ToolTip
{
    /// <summary>
    /// Slots are typed object so callers can pass text, elements or data. Each slot defaults to
    /// null.
    /// </summary>
    public static readonly DependencyProperty IconProperty =
        DependencyProperty.Register(nameof(Icon), typeof(object), typeof(EditorToolTip), new PropertyMetadata(null));
    public static readonly DependencyProperty TitleProperty =
        DependencyProperty.Register(nameof(Title), typeof(object), typeof(EditorToolTip), new PropertyMetadata(null));
    public static readonly DependencyProperty BadgeProperty =
        DependencyProperty.Register(nameof(Badge), typeof(object), typeof(EditorToolTip), new PropertyMetadata(null));
    public static readonly DependencyProperty DescriptionProperty =
        DependencyProperty.Register(nameof(Description), typeof(object), typeof(EditorToolTip), new PropertyMetadata(null));
    public static readonly DependencyProperty FooterProperty =
        DependencyProperty.Register(nameof(Footer), typeof(object), typeof(EditorToolTip), new PropertyMetadata(null));
    public static readonly DependencyProperty AccentBrushProperty =
        DependencyProperty.Register(nameof(AccentBrush), typeof(Brush), typeof(EditorToolTip), new PropertyMetadata(null));
    public static readonly DependencyProperty MutedForegroundProperty =
        DependencyProperty.Register(nameof(MutedForeground), typeof(Brush), typeof(EditorToolTip), new PropertyMetadata(null));
    /// <summary>
    /// The only default that is not null, so the icon frame shows unless a caller turns it off.
    /// </summary>
    public static readonly DependencyProperty ShowIconFrameProperty =
        DependencyProperty.Register(nameof(ShowIconFrame), typeof(bool), typeof(EditorToolTip), new PropertyMetadata(true));

    public EditorToolTip()
    {
        // Registers an implicit TextBlock style in this instance's own Resources, keyed by the
        // type, so TextBlocks that find their style through this tooltip get Brush.ToolTipText.
        // The dynamic reference is resolved on lookup and follows later changes to that resource.
        // A TextBlock with a local Foreground or its own style is unaffected.
        Style textStyle = new(typeof(TextBlock));
        textStyle.Setters.Add(new Setter(TextBlock.ForegroundProperty,
            new DynamicResourceExtension("Brush.ToolTipText")));
        Resources[typeof(TextBlock)] = textStyle;
    }

    public object? Icon { get => GetValue(IconProperty); set => SetValue(IconProperty, value); }
    public object? Title { get => GetValue(TitleProperty); set => SetValue(TitleProperty, value); }
    public object? Badge { get => GetValue(BadgeProperty); set => SetValue(BadgeProperty, value); }
    public object? Description { get => GetValue(DescriptionProperty); set => SetValue(DescriptionProperty, value); }
    public object? Footer { get => GetValue(FooterProperty); set => SetValue(FooterProperty, value); }
    public Brush? AccentBrush { get => (Brush?)GetValue(AccentBrushProperty); set => SetValue(AccentBrushProperty, value); }
    public Brush? MutedForeground { get => (Brush?)GetValue(MutedForegroundProperty); set => SetValue(MutedForegroundProperty, value); }
    public bool ShowIconFrame { get => (bool)GetValue(ShowIconFrameProperty); set => SetValue(ShowIconFrameProperty, value); }
}
