using System.Windows;
using System.Windows.Controls;

namespace InRef;

/// <summary>
/// The small window shown while an AI variation is being made. Closing it, by its button or the
/// title bar, is the cancel action: AiImageVariationWorkflow cancels the request on Closed.
/// </summary>
internal sealed class AiImageVariationNotice : Window
{
    public AiImageVariationNotice()
    {
        Title = "AI Variation";
        SizeToContent = SizeToContent.WidthAndHeight;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        var cancel = new Button { Content = "Cancel", MinWidth = 80, IsCancel = true, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 12, 0, 0) };
        cancel.Click += (_, _) => Close();
        var panel = new StackPanel { Margin = new Thickness(16) };
        panel.Children.Add(new TextBlock { Text = "Creating the AI variation…" });
        panel.Children.Add(new ProgressBar { IsIndeterminate = true, Height = 6, Width = 260, Margin = new Thickness(0, 8, 0, 0) });
        panel.Children.Add(cancel);
        Content = panel;
    }
}
