/*
 * Builds two sealed ControlTemplates from FrameworkElementFactory trees, wiring each part to its
 * templated control through Parent, a name-path binding to the templated parent. The drop-down
 * button's template nests an EditorPopupSurface, and that surface's own template nests the Popup
 * and the EditorPopupChrome. So IsDropDownOpen reaches Popup.IsOpen through two two-way bindings,
 * and the chrome's tail properties come from the surface's properties.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;

namespace InRef.Controls;

/// <summary>
/// Default templates of the editor popup controls, built in code so they apply without a theme
/// dictionary. Part names are the ones the controls and the visual smoke harnesses look up.
/// </summary>
internal static class EditorPopupTemplates
{
    /// <summary>
    /// EditorPopupSurface: a transparent Popup "PART_Popup" whose child is the shared
    /// EditorPopupChrome "PopupChrome" showing the surface's content.
    /// </summary>
    public static ControlTemplate CreateSurfaceTemplate()
    {
        // The Popup is the template's only root; it takes no room in the surface's layout and
        // shows its child in a separate popup window.
        var popup = new FrameworkElementFactory(typeof(Popup), "PART_Popup");
        // Needed so the area outside the rounded surface, including the ShadowMargin band where
        // the shadow is drawn, shows what lies beneath rather than a solid fill.
        popup.SetValue(Popup.AllowsTransparencyProperty, true);
        // Two-way, so a popup that closes itself, e.g. on a click outside while StaysOpen is
        // false, writes false back to the surface's IsOpen.
        popup.SetBinding(Popup.IsOpenProperty, Parent(EditorPopupSurface.IsOpenProperty, BindingMode.TwoWay));
        popup.SetBinding(Popup.StaysOpenProperty, Parent(EditorPopupSurface.StaysOpenProperty));
        popup.SetBinding(Popup.PlacementTargetProperty, Parent(EditorPopupSurface.PlacementTargetProperty));
        popup.SetBinding(Popup.PlacementProperty, Parent(EditorPopupSurface.PlacementProperty));
        popup.SetBinding(Popup.PopupAnimationProperty, Parent(EditorPopupSurface.OpeningAnimationProperty));

        // The chrome only draws what its bound properties say; it computes no placement of its
        // own.
        var chrome = new FrameworkElementFactory(typeof(EditorPopupChrome), "PopupChrome");
        chrome.SetBinding(ContentControl.ContentProperty, Parent(ContentControl.ContentProperty));
        chrome.SetBinding(ContentControl.ContentTemplateProperty, Parent(ContentControl.ContentTemplateProperty));
        // The tail side and offset shown by the chrome are whatever values the surface holds in
        // these three properties.
        chrome.SetBinding(EditorPopupChrome.ShowAnchorTailProperty, Parent(EditorPopupSurface.ShowAnchorTailProperty));
        chrome.SetBinding(EditorPopupChrome.ResolvedPlacementProperty, Parent(EditorPopupSurface.ResolvedPlacementProperty));
        chrome.SetBinding(EditorPopupChrome.AnchorTailOffsetProperty, Parent(EditorPopupSurface.AnchorTailOffsetProperty));
        // Size limits are set on the chrome rather than on the Popup, so the rounded body and its
        // shadow band are what stay within them.
        chrome.SetBinding(FrameworkElement.MaxHeightProperty, Parent(EditorPopupSurface.MaxOverlayHeightProperty));
        chrome.SetBinding(FrameworkElement.MinWidthProperty, Parent(EditorPopupSurface.MinOverlayWidthProperty));
        popup.AppendChild(chrome);

        var template = new ControlTemplate(typeof(EditorPopupSurface)) { VisualTree = popup };
        template.Seal();
        return template;
    }

    /// <summary>
    /// EditorDropDownButton: the trigger Button "PART_Button" showing the button's content,
    /// and an EditorPopupSurface "PART_Popup" anchored to the button showing its DropDownContent.
    /// </summary>
    public static ControlTemplate CreateDropDownButtonTemplate()
    {
        var root = new FrameworkElementFactory(typeof(Grid));

        // The trigger takes the drop-down button's content, style, padding and content alignment,
        // so the button's own properties style the visible Button.
        var trigger = new FrameworkElementFactory(typeof(Button), "PART_Button");
        trigger.SetBinding(ContentControl.ContentProperty, Parent(ContentControl.ContentProperty));
        trigger.SetBinding(ContentControl.ContentTemplateProperty, Parent(ContentControl.ContentTemplateProperty));
        trigger.SetBinding(FrameworkElement.StyleProperty, Parent(EditorDropDownButton.TriggerStyleProperty));
        trigger.SetBinding(Control.PaddingProperty, Parent(Control.PaddingProperty));
        trigger.SetBinding(Control.HorizontalContentAlignmentProperty, Parent(Control.HorizontalContentAlignmentProperty));
        trigger.SetBinding(Control.VerticalContentAlignmentProperty, Parent(Control.VerticalContentAlignmentProperty));
        root.AppendChild(trigger);

        var surface = new FrameworkElementFactory(typeof(EditorPopupSurface), "PART_Popup");
        // Two-way through both templates, so a popup closing itself also clears IsDropDownOpen on
        // the button.
        surface.SetBinding(EditorPopupSurface.IsOpenProperty, Parent(EditorDropDownButton.IsDropDownOpenProperty, BindingMode.TwoWay));
        // A binding with no path yields the source itself, so the popup is anchored to the
        // drop-down button.
        surface.SetBinding(EditorPopupSurface.PlacementTargetProperty, new Binding { RelativeSource = RelativeSource.TemplatedParent });
        surface.SetBinding(EditorPopupSurface.PlacementProperty, Parent(EditorDropDownButton.PlacementProperty));
        surface.SetBinding(EditorPopupSurface.StaysOpenProperty, Parent(EditorDropDownButton.DropDownStaysOpenProperty));
        surface.SetBinding(EditorPopupSurface.ShowAnchorTailProperty, Parent(EditorDropDownButton.ShowDropDownTailProperty));
        surface.SetBinding(EditorPopupSurface.MaxOverlayHeightProperty, Parent(EditorDropDownButton.DropDownMaxHeightProperty));
        // The popup shows DropDownContent, while the button's own Content goes to the trigger.
        surface.SetBinding(ContentControl.ContentProperty, Parent(EditorDropDownButton.DropDownContentProperty));
        root.AppendChild(surface);

        var template = new ControlTemplate(typeof(EditorDropDownButton)) { VisualTree = root };
        template.Seal();
        return template;
    }

    /// <summary>
    /// Bindings default to one-way; only the IsOpen chain asks for TwoWay.
    /// </summary>
    private static Binding Parent(DependencyProperty property, BindingMode mode = BindingMode.OneWay) =>
        new(property.Name) { RelativeSource = RelativeSource.TemplatedParent, Mode = mode };
}
