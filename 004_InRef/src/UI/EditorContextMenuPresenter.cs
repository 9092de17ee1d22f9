using System;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Media.Effects;

namespace InRef.UI;

/// <summary>
/// Turns a context-menu definition into a WPF ContextMenu placed at the mouse over its target,
/// drawn in the shared popup chrome: a rounded border ("ContextMenuChrome") with a soft quality
/// shadow and enough transparent margin around it for the blur.
/// </summary>
internal static class EditorContextMenuPresenter
{
    private static readonly ControlTemplate ChromeTemplate = CreateChromeTemplate();
    private static readonly Brush DestructiveBrush = CreateFrozenBrush(Color.FromRgb(0xE5, 0x48, 0x4D));

    private static Brush CreateFrozenBrush(Color color)
    {
        var brush = new SolidColorBrush(color);
        brush.Freeze();
        return brush;
    }

    public static ContextMenu Create(EditorContextMenuDefinition definition, UIElement placementTarget)
    {
        var menu = new ContextMenu
        {
            PlacementTarget = placementTarget,
            Placement = PlacementMode.MousePoint,
            HasDropShadow = false,
            Template = ChromeTemplate
        };
        AutomationProperties.SetAutomationId(menu, "ContextMenu." + definition.Id);
        foreach (var item in definition.Items)
            menu.Items.Add(CreateEntry(item));
        return menu;
    }

    private static object CreateEntry(EditorContextMenuItem item)
    {
        if (item.Kind == EditorContextMenuItemKind.Separator)
            return new Separator();

        var menuItem = new MenuItem
        {
            Header = item.Label,
            InputGestureText = item.GestureText,
            IsEnabled = item.IsEnabled && item.Kind != EditorContextMenuItemKind.Disabled,
            IsCheckable = item.IsCheckable,
            IsChecked = item.IsChecked
        };
        AutomationProperties.SetAutomationId(menuItem, item.Id);
        AutomationProperties.SetName(menuItem, item.Label);
        if (!string.IsNullOrEmpty(item.Description))
            menuItem.ToolTip = item.Description;
        if (item.Icon is not null)
        {
            var icon = new TintedIcon { Source = item.Icon, Width = 16, Height = 16 };
            if (item.IsDestructive)
                icon.Tint = DestructiveBrush;
            else
                icon.SetResourceReference(TintedIcon.TintProperty, "Brush.Icon");
            if (item.IconRotation != 0)
                icon.LayoutTransform = new RotateTransform(item.IconRotation);
            menuItem.Icon = icon;
        }

        if (item.IsDestructive)
            menuItem.Foreground = DestructiveBrush;

        if (item.Kind == EditorContextMenuItemKind.Submenu)
        {
            foreach (var child in item.Children)
                menuItem.Items.Add(CreateEntry(child));
        }
        else if (item.Invoke is { } invoke)
        {
            // A checkable entry flips IsChecked itself on click; the callback owns the state.
            menuItem.Click += (_, e) =>
            {
                e.Handled = true;
                invoke();
            };
        }

        return menuItem;
    }

    private static ControlTemplate CreateChromeTemplate()
    {
        var chrome = new FrameworkElementFactory(typeof(Border), "ContextMenuChrome");
        chrome.SetValue(FrameworkElement.MarginProperty, new Thickness(14));
        chrome.SetValue(Border.PaddingProperty, new Thickness(4));
        chrome.SetValue(Border.BorderThicknessProperty, new Thickness(1));
        chrome.SetResourceReference(Border.BackgroundProperty, "Brush.PanelBg");
        chrome.SetResourceReference(Border.BorderBrushProperty, "Brush.Border");
        chrome.SetResourceReference(Border.CornerRadiusProperty, "Token.CornerRadius.Popup");
        var shadow = new DropShadowEffect
        {
            Color = Colors.Black,
            Direction = 270,
            BlurRadius = 22,
            ShadowDepth = 6,
            Opacity = 0.42,
            RenderingBias = RenderingBias.Quality
        };
        shadow.Freeze();
        chrome.SetValue(UIElement.EffectProperty, shadow);

        var items = new FrameworkElementFactory(typeof(ItemsPresenter));
        chrome.AppendChild(items);

        var template = new ControlTemplate(typeof(ContextMenu)) { VisualTree = chrome };
        template.Seal();
        return template;
    }
}
