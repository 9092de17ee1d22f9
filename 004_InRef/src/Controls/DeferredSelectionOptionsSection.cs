/*
 * Shows option content only while IsActive is true. It creates that content from SectionTemplate
 * the first time the section is active with a template set, and reuses the same element on later
 * activations. Both dependency properties send their changes to one update method, so setting the
 * template while the section is already active also realizes it.
 */
using System;
using System.Windows;

namespace InRef.Controls;

/*
 * Builds an option section from its template only when it first becomes
 * active, then keeps the realized content for later activations.
 */
[System.Windows.Markup.ContentProperty(nameof(SectionTemplate))]
public sealed class DeferredSelectionOptionsSection : System.Windows.Controls.ContentControl
{
    public static readonly DependencyProperty IsActiveProperty =
        DependencyProperty.Register(
            nameof(IsActive),
            typeof(bool),
            typeof(DeferredSelectionOptionsSection),
            new PropertyMetadata(false, OnSectionChanged));

    public static readonly DependencyProperty SectionTemplateProperty =
        DependencyProperty.Register(
            nameof(SectionTemplate),
            typeof(DataTemplate),
            typeof(DeferredSelectionOptionsSection),
            new PropertyMetadata(null, OnSectionChanged));

    public bool IsActive
    {
        get => (bool)GetValue(IsActiveProperty);
        set => SetValue(IsActiveProperty, value);
    }

    public DataTemplate? SectionTemplate
    {
        get => (DataTemplate?)GetValue(SectionTemplateProperty);
        set => SetValue(SectionTemplateProperty, value);
    }

    // Raised right after the section template has been loaded.
    public event System.EventHandler? ContentRealized;

    internal System.Windows.FrameworkElement? RealizedContent { get; private set; }

    public DeferredSelectionOptionsSection()
    {
        // Starts hidden to match the IsActive default of false, because the change callback runs
        // only on a change and would not collapse a fresh section.
        Visibility = Visibility.Collapsed;
    }

    private static void OnSectionChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
    {
        ((DeferredSelectionOptionsSection)sender).UpdateSection();
    }

    private void UpdateSection()
    {
        // SetCurrentValue changes Visibility without replacing a binding or style setter on it.
        SetCurrentValue(VisibilityProperty, IsActive ? Visibility.Visible : Visibility.Collapsed);
        if (!IsActive)
        {
            // Deactivation only detaches the element from Content while RealizedContent keeps it,
            // so reactivation shows the same instance with its state intact.
            Content = null;
            return;
        }

        // Loading happens once per instance as long as the template root is a FrameworkElement; if
        // the cast yields null, RealizedContent stays null and the next active update loads the
        // template again.
        if (RealizedContent is null && SectionTemplate is not null)
        {
            RealizedContent = SectionTemplate.LoadContent() as System.Windows.FrameworkElement;
            ContentRealized?.Invoke(this, System.EventArgs.Empty);
        }

        Content = RealizedContent;
    }
}
