using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Effects;

namespace InRef.UI;

/// <summary>
/// Turns a context-menu definition into a WPF ContextMenu placed at the pointer over the given
/// element. Every entry carries its id as its automation id; a leaf runs its callback when clicked.
/// The menu is drawn inside a chrome border with the shared popup corner radius and a soft shadow,
/// with room around it so the shadow is not clipped.
/// </summary>
internal static class EditorContextMenuPresenter
{
    public static ContextMenu Create(EditorContextMenuDefinition definition, UIElement placementTarget)
    {
        ContextMenu menu = new()
        {
            PlacementTarget = placementTarget,
            Placement = PlacementMode.MousePoint,
            Template = CreateTemplate(),
            HasDropShadow = false
        };
        AutomationProperties.SetAutomationId(menu, definition.Id);
        foreach (EditorContextMenuItem item in definition.Items)
        {
            menu.Items.Add(CreateEntry(item));
        }

        return menu;
    }

    private static object CreateEntry(EditorContextMenuItem item)
    {
        if (item.Kind == EditorContextMenuItemKind.Separator)
        {
            return new Separator();
        }

        MenuItem menuItem = new()
        {
            Header = item.Label,
            InputGestureText = item.GestureText,
            IsEnabled = item.IsEnabled && item.Kind != EditorContextMenuItemKind.Disabled,
            IsCheckable = item.IsCheckable,
            IsChecked = item.IsChecked
        };
        AutomationProperties.SetAutomationId(menuItem, item.Id);
        AutomationProperties.SetName(menuItem, item.Label);
        if (!string.IsNullOrWhiteSpace(item.Description))
        {
            menuItem.ToolTip = item.Description;
            AutomationProperties.SetHelpText(menuItem, item.Description);
        }

        if (item.Icon is not null)
        {
            TintedIcon icon = new() { Source = item.Icon, Width = 16, Height = 16 };
            if (item.IconRotation != 0)
            {
                icon.RenderTransformOrigin = new Point(0.5, 0.5);
                icon.RenderTransform = new RotateTransform(item.IconRotation);
            }

            menuItem.Icon = icon;
        }

        if (item.IsDestructive)
        {
            menuItem.SetResourceReference(Control.ForegroundProperty, "Brush.Danger");
        }

        if (item.Kind == EditorContextMenuItemKind.Submenu)
        {
            foreach (EditorContextMenuItem child in item.Children)
            {
                menuItem.Items.Add(CreateEntry(child));
            }
        }
        else if (item.Invoke is { } invoke)
        {
            // A checkable entry toggles itself on click; the callback decides the real state.
            menuItem.Click += (_, e) =>
            {
                e.Handled = true;
                invoke();
            };
        }

        return menuItem;
    }

    private static ControlTemplate CreateTemplate()
    {
        FrameworkElementFactory chrome = new(typeof(Border), "ContextMenuChrome");
        chrome.SetValue(FrameworkElement.MarginProperty, new Thickness(12));
        chrome.SetValue(Border.PaddingProperty, new Thickness(4));
        chrome.SetValue(Border.BorderThicknessProperty, new Thickness(1));
        chrome.SetResourceReference(Border.CornerRadiusProperty, "Token.CornerRadius.Popup");
        chrome.SetResourceReference(Border.BackgroundProperty, "Brush.PanelBg2");
        chrome.SetResourceReference(Border.BorderBrushProperty, "Brush.Border");
        chrome.SetValue(UIElement.EffectProperty, new DropShadowEffect
        {
            BlurRadius = 24,
            ShadowDepth = 4,
            Opacity = 0.45,
            Color = Colors.Black,
            RenderingBias = RenderingBias.Quality
        });
        FrameworkElementFactory items = new(typeof(ItemsPresenter));
        chrome.AppendChild(items);
        return new ControlTemplate(typeof(ContextMenu)) { VisualTree = chrome };
    }
}
