/*
 * Builds a read-only EULA viewer entirely in code. It shows a summary line with company, version
 * and publication date, a scrolling box holding the full agreement, and one button that closes the
 * window. Colours come from dynamic resource keys, so the window follows whatever brushes the
 * application defines under those names.
 */
using System;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using InRef.Models.Auth;
using TextBox = System.Windows.Controls.TextBox;

namespace InRef.Windows;

/// <summary>Closable registration-only EULA reader. Dismissing it never activates acceptance.</summary>
internal sealed class RegistrationEulaWindow : Window
{
    internal RegistrationEulaWindow(RegistrationEulaDocument document)
    {
        Title = document.Title;
        Width = 780;
        Height = 640;
        MinWidth = 480;
        MinHeight = 360;
        // Capping the height at the work area keeps the window within the usable screen; the width
        // is not capped.
        MaxHeight = SystemParameters.WorkArea.Height;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ShowInTaskbar = false;
        FontFamily = new FontFamily("Segoe UI");
        SetResourceReference(BackgroundProperty, "Brush.PanelBg");
        SetResourceReference(ForegroundProperty, "Brush.Text");

        Grid layout = new()
        {
            Margin = new Thickness(20)
        };
        layout.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        // The middle row takes the remaining space, so only the agreement text grows or shrinks
        // when the window is resized.
        layout.RowDefinitions.Add(new RowDefinition());
        layout.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        TextBlock summary = new()
        {
            Text = $"{document.CompanyName} · EULA {document.Version}\nPublished {document.PublishedAt}",
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 12),
            FontSize = 14
        };
        layout.Children.Add(summary);

        // As a read-only TextBox, the agreement can be selected and copied but not edited;
        // wrapping plus a disabled horizontal scroll bar leaves only vertical scrolling.
        TextBox text = new()
        {
            Text = document.Text,
            IsReadOnly = true,
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Padding = new Thickness(14),
            FontSize = 14,
            BorderThickness = new Thickness(1),
            IsUndoEnabled = false
        };
        text.SetResourceReference(BackgroundProperty, "Brush.ControlBg");
        text.SetResourceReference(ForegroundProperty, "Brush.Text");
        text.SetResourceReference(BorderBrushProperty, "Brush.BorderSoft");
        // The name and automation id let screen readers and UI automation locate the agreement
        // text.
        AutomationProperties.SetName(text, "Complete End User Licence Agreement");
        AutomationProperties.SetAutomationId(text, "CreateAccount.CompleteEula");

        Grid.SetRow(text, 1);
        layout.Children.Add(text);

        Button close = new()
        {
            Content = "Back to account creation",
            IsCancel = true,
            Height = 36,
            Padding = new Thickness(16, 0, 16, 0),
            Margin = new Thickness(0, 14, 0, 0),
            HorizontalAlignment = HorizontalAlignment.Right
        };
        // IsCancel lets Escape trigger this button; the click only closes the window and leaves
        // DialogResult unset.
        close.Click += (_, _) => Close();
        Grid.SetRow(close, 2);
        layout.Children.Add(close);

        Content = layout;
    }
}
