/*
 * Provides the host for the tool options bar and a content control that shows the active tool's
 * options through a DataTemplate. The host view tracks the shared header's width and publishes it
 * as two read-only properties. ToolOptionsContentHost looks up a template by the options object's
 * runtime type and keeps one ContentPresenter per template, reusing it whenever options with that
 * template return.
 */
using System.Windows;
using System.Windows.Controls;
using InRef.ViewModels;

namespace InRef.Controls;

public partial class ToolOptionsBarHostView : UserControl
{
    /// <summary>
    /// Registered read-only, so only this class can set the value, through the key.
    /// </summary>
    private static readonly DependencyPropertyKey FullBarContentMarginPropertyKey =
        DependencyProperty.RegisterReadOnly(
            nameof(FullBarContentMargin), typeof(Thickness), typeof(ToolOptionsBarHostView),
            new PropertyMetadata(default(Thickness)));
    public static readonly DependencyProperty FullBarContentMarginProperty =
        FullBarContentMarginPropertyKey.DependencyProperty;
    public Thickness FullBarContentMargin => (Thickness)GetValue(FullBarContentMarginProperty);

    private static readonly DependencyPropertyKey FullBarContentPaddingPropertyKey =
        DependencyProperty.RegisterReadOnly(
            nameof(FullBarContentPadding), typeof(Thickness), typeof(ToolOptionsBarHostView),
            new PropertyMetadata(default(Thickness)));
    public static readonly DependencyProperty FullBarContentPaddingProperty =
        FullBarContentPaddingPropertyKey.DependencyProperty;
    public Thickness FullBarContentPadding => (Thickness)GetValue(FullBarContentPaddingProperty);

    public ToolOptionsBarHostView()
    {
        InitializeComponent();
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // The handler is added on Loaded and removed on Unloaded, so the header holds no
        // subscription while the view is unloaded; the values are also recomputed on each load.
        SharedActionBarHeader.SizeChanged += OnHeaderSizeChanged;
        UpdateFullBarContentMargin();
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        SharedActionBarHeader.SizeChanged -= OnHeaderSizeChanged;
    }

    private void OnHeaderSizeChanged(object sender, SizeChangedEventArgs e)
    {
        UpdateFullBarContentMargin();
    }

    private void UpdateFullBarContentMargin()
    {
        // For a header 120 wide the margin becomes (-120,0,0,0) and the padding (120,0,120,0); the
        // negative left margin pulls the content left by the header width, and the padding is as
        // wide as the header on both sides.
        var headerWidth = SharedActionBarHeader.ActualWidth;
        SetValue(
            FullBarContentMarginPropertyKey,
            new Thickness(-headerWidth, 0.0, 0.0, 0.0));
        SetValue(
            FullBarContentPaddingPropertyKey,
            new Thickness(headerWidth, 0.0, headerWidth, 0.0));
    }
}

public sealed class ToolOptionsContentHost : ContentControl
{
    public static readonly DependencyProperty OptionsProperty = DependencyProperty.Register(
        nameof(Options),
        typeof(IToolOptionsBarContent),
        typeof(ToolOptionsContentHost),
        new PropertyMetadata(null, OnOptionsChanged));

    public IToolOptionsBarContent Options
    {
        get => (IToolOptionsBarContent)GetValue(OptionsProperty);
        set => SetValue(OptionsProperty, value);
    }

    private static void OnOptionsChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
    {
        ((ToolOptionsContentHost)sender).PresentOptions();
    }

    private readonly Dictionary<DataTemplate, ContentPresenter> _presenters = new();

    /// <summary>
    /// Null options or a missing template leave the presenter null, so Content is cleared.
    /// </summary>
    private void PresentOptions()
    {
        var options = Options;
        var template = options == null
            ? null
            : TryFindResource(new DataTemplateKey(options.GetType())) as DataTemplate;

        ContentPresenter? presenter = null;
        // A presenter is created only the first time a template is seen; the dictionary is never
        // cleared, so it grows by one entry per distinct template.
        if (template != null && !_presenters.TryGetValue(template, out presenter))
        {
            presenter = new ContentPresenter { ContentTemplate = template };
            _presenters.Add(template, presenter);
        }

        if (Content is ContentPresenter currentPresenter && !ReferenceEquals(currentPresenter, presenter))
        {
            // A presenter being swapped out has its content cleared, so it no longer refers to the
            // previous options object.
            currentPresenter.Content = null;
        }

        if (presenter != null)
        {
            presenter.Content = options;
        }

        Content = presenter;
    }
}
