/*
 * A Button subclass that shows its own Background as a colour chip inside a rounded border. The
 * constructor sets a fixed 22 by 22 size, theme resource references and a template built in code.
 * The template's Border binds Background, border brush, border thickness and CornerRadius back to
 * the control. Its triggers restyle that Border while IsSwatchSelected is true and fade the whole
 * control when it is disabled.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace InRef.Controls;

/// <summary>
/// A clickable colour chip: its Background is the colour (or gradient) it shows, drawn in a
/// rounded frame that takes the accent colour while the swatch is the selected one.
/// </summary>
public class EditorColorSwatch : Button
{
    public static readonly DependencyProperty CornerRadiusProperty = DependencyProperty.Register(
        nameof(CornerRadius), typeof(CornerRadius), typeof(EditorColorSwatch), new FrameworkPropertyMetadata(new CornerRadius(5)));

    public static readonly DependencyProperty IsSwatchSelectedProperty = DependencyProperty.Register(
        nameof(IsSwatchSelected), typeof(bool), typeof(EditorColorSwatch), new FrameworkPropertyMetadata(false));

    public EditorColorSwatch()
    {
        Width = 22;
        Height = 22;
        Focusable = true;
        BorderThickness = new Thickness(1);
        // A resource reference rather than a fixed brush, so the border colour follows a theme
        // switch.
        SetResourceReference(BorderBrushProperty, "Brush.Border");
        SetResourceReference(FocusVisualStyleProperty, "Style.EditorFocusVisual");
        // Each instance builds its own template through CreateTemplate.
        Template = CreateTemplate();
    }

    public CornerRadius CornerRadius
    {
        get => (CornerRadius)GetValue(CornerRadiusProperty);
        set => SetValue(CornerRadiusProperty, value);
    }

    public bool IsSwatchSelected
    {
        get => (bool)GetValue(IsSwatchSelectedProperty);
        set => SetValue(IsSwatchSelectedProperty, value);
    }

    private static ControlTemplate CreateTemplate()
    {
        // Named Frame so the trigger setters below can target this Border.
        var frame = new FrameworkElementFactory(typeof(Border), "Frame");
        frame.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(BackgroundProperty));
        frame.SetValue(Border.BorderBrushProperty, new TemplateBindingExtension(BorderBrushProperty));
        frame.SetValue(Border.BorderThicknessProperty, new TemplateBindingExtension(BorderThicknessProperty));
        frame.SetValue(Border.CornerRadiusProperty, new TemplateBindingExtension(CornerRadiusProperty));
        frame.SetValue(UIElement.SnapsToDevicePixelsProperty, true);

        var template = new ControlTemplate(typeof(EditorColorSwatch)) { VisualTree = frame };
        var selected = new Trigger { Property = IsSwatchSelectedProperty, Value = true };
        // While selected, the accent brush and a 2-unit border replace the bound values on Frame;
        // clearing IsSwatchSelected returns Frame to the template bindings.
        selected.Setters.Add(new Setter(Border.BorderBrushProperty, new DynamicResourceExtension("Brush.Accent"), "Frame"));
        selected.Setters.Add(new Setter(Border.BorderThicknessProperty, new Thickness(2), "Frame"));
        template.Triggers.Add(selected);
        var disabled = new Trigger { Property = IsEnabledProperty, Value = false };
        // No target name, so the reduced opacity applies to the swatch as a whole, chip and frame
        // together.
        disabled.Setters.Add(new Setter(OpacityProperty, 0.45));
        template.Triggers.Add(disabled);
        return template;
    }
}
