/*
 * Provides an attached property that swaps a UIElement's Effect for a shared greyscale pixel
 * shader while the override is Greyscale, and puts the previous Effect back when the override
 * changes to any other value. Two private attached properties remember the saved effect and
 * whether the swap took place, so setting Greyscale again never saves the greyscale effect as the
 * original. GreyscaleViewportEffect loads the shader from the application's resources and exposes
 * its sampler input.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Effects;
using InRef.ViewModels;

namespace InRef.Controls;

public static class ViewportOverrideBehavior
{
    /// <summary>
    /// One frozen instance is shared by every element. The ReferenceEquals check when restoring
    /// depends on this single instance.
    /// </summary>
    private static readonly Effect GreyscaleEffect = CreateGreyscaleEffect();

    public static readonly DependencyProperty OverrideProperty =
        DependencyProperty.RegisterAttached(
            "Override",
            typeof(BoardViewportOverride),
            typeof(ViewportOverrideBehavior),
            new PropertyMetadata(BoardViewportOverride.None, OnOverrideChanged));

    private static readonly DependencyProperty OriginalEffectProperty =
        DependencyProperty.RegisterAttached(
            "OriginalEffect",
            typeof(Effect),
            typeof(ViewportOverrideBehavior));

    private static readonly DependencyProperty IsOverrideEffectAppliedProperty =
        DependencyProperty.RegisterAttached(
            "IsOverrideEffectApplied",
            typeof(bool),
            typeof(ViewportOverrideBehavior),
            new PropertyMetadata(false));

    public static void SetOverride(DependencyObject element, BoardViewportOverride value) =>
        element.SetValue(OverrideProperty, value);

    public static BoardViewportOverride GetOverride(DependencyObject element) =>
        (BoardViewportOverride)element.GetValue(OverrideProperty);

    private static void OnOverrideChanged(
        DependencyObject dependencyObject,
        DependencyPropertyChangedEventArgs args)
    {
        if (dependencyObject is not UIElement element)
            return;

        // Values that are not defined members of the enum, such as cast integers, are treated as
        // None.
        var viewportOverride = args.NewValue is BoardViewportOverride value && Enum.IsDefined(value)
            ? value
            : BoardViewportOverride.None;
        bool effectApplied = (bool)element.GetValue(IsOverrideEffectAppliedProperty);
        if (viewportOverride == BoardViewportOverride.Greyscale)
        {
            // The original effect is saved only on the first switch to Greyscale.
            if (!effectApplied)
            {
                element.SetValue(OriginalEffectProperty, element.Effect);
                element.SetValue(IsOverrideEffectAppliedProperty, true);
            }
            element.Effect = GreyscaleEffect;
            return;
        }

        if (!effectApplied)
            return;

        // Restores the original only if the greyscale effect is still in place. If some other code
        // has replaced Effect since then, that effect stays, but the saved state is still cleared.
        if (ReferenceEquals(element.Effect, GreyscaleEffect))
            element.Effect = (Effect?)element.GetValue(OriginalEffectProperty);

        element.ClearValue(OriginalEffectProperty);
        element.ClearValue(IsOverrideEffectAppliedProperty);
    }

    private static Effect CreateGreyscaleEffect()
    {
        var effect = new GreyscaleViewportEffect();
        effect.Freeze();
        return effect;
    }
}

internal sealed class GreyscaleViewportEffect : ShaderEffect
{
    /// <summary>
    /// Loaded once for the type and shared by every instance.
    /// </summary>
    private static readonly PixelShader GreyscaleShader = new()
    {
        UriSource = new Uri(
            "pack://application:,,,/InRef;component/Assets/Shaders/Greyscale.ps",
            UriKind.Absolute)
    };

    /// <summary>
    /// Bound to sampler register 0, which by default receives the rendered content of the element
    /// the effect is applied to.
    /// </summary>
    public static readonly DependencyProperty InputProperty =
        RegisterPixelShaderSamplerProperty(
            nameof(Input),
            typeof(GreyscaleViewportEffect),
            0);

    public GreyscaleViewportEffect()
    {
        PixelShader = GreyscaleShader;
        // Pushes the initial Input value to the shader.
        UpdateShaderValue(InputProperty);
    }

    public Brush? Input
    {
        get => (Brush?)GetValue(InputProperty);
        set => SetValue(InputProperty, value);
    }
}
