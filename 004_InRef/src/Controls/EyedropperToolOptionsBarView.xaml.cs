/*
 * Button handlers for the eyedropper options bar mark each routed event handled and, when the
 * DataContext is an EyedropperOptionsBarContext, forward to its pick, screen-sample or save
 * action. The pick and screen-sample actions also receive the owning window. Screen sampling is
 * awaited in an async void handler.
 */
using System.Windows;
using System.Windows.Controls;
using InRef.ViewModels;

namespace InRef.Controls;

public partial class EyedropperToolOptionsBarView : UserControl
{
    public EyedropperToolOptionsBarView()
    {
        InitializeComponent();
    }

    private void OnPickColor(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        if (DataContext is EyedropperOptionsBarContext context)
            context.PickColor(Window.GetWindow(this), sender as FrameworkElement);
    }

    private async void OnSampleScreen(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        if (DataContext is EyedropperOptionsBarContext context)
            await context.SampleFromScreenAsync(Window.GetWindow(this));
    }

    private void OnSaveSample(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        if (DataContext is EyedropperOptionsBarContext context)
            context.SaveSample();
    }
}
