using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace InRef.Controls;

/// <summary>
/// Transparent list container for editor lists. Its automation peer is suppressed so the
/// container itself is not exposed to UI Automation.
/// </summary>
public class EditorListBoxItem : ListBoxItem
{
    /// <summary>
    /// List containers hide themselves from UI Automation, so the list exposes the item content
    /// directly.
    /// </summary>
    protected override AutomationPeer OnCreateAutomationPeer() => new InRef.Controls.SuppressedAutomationPeer(this);
}

/// <summary>Transparent combo entry for editor popup lists.</summary>
public class EditorComboBoxItem : ComboBoxItem
{
    protected override AutomationPeer OnCreateAutomationPeer() => new InRef.Controls.SuppressedAutomationPeer(this);
}

/// <summary>Item container for editor item lists.</summary>
public class EditorContentPresenter : ContentPresenter;

/// <summary>Opaque container generator for editor item lists.</summary>
public class EditorItemsControl : ItemsControl
{
    /// <summary>
    /// Plain content presenters as containers, so items carry no selection or focus behaviour of a
    /// list item.
    /// </summary>
    protected override DependencyObject GetContainerForItemOverride() => new EditorContentPresenter();

    /// <summary>
    /// A caller may supply an EditorContentPresenter directly and it is used as is, not wrapped.
    /// </summary>
    protected override bool IsItemItsOwnContainerOverride(object item) => item is EditorContentPresenter;

    // Hosted children deliberately expose no automation identity. The containing window or popup
    // remains the inspectable node; its descendants must not be enumerated as WPF controls.
    protected override AutomationPeer OnCreateAutomationPeer() => new InRef.Controls.SuppressedAutomationPeer(this);
}

/// <summary>Explicit automation semantics for framework-standard buttons.</summary>
public class EditorButton : Button
{
    /// <summary>
    /// Framework button peer set explicitly so a changed default peer for a derived type cannot
    /// change the control type that is reported.
    /// </summary>
    protected override AutomationPeer OnCreateAutomationPeer() => new ButtonAutomationPeer(this);
}

/// <summary>Explicit automation semantics for framework-standard toggle buttons.</summary>
public class EditorToggleButton : ToggleButton
{
    protected override AutomationPeer OnCreateAutomationPeer() => new ToggleButtonAutomationPeer(this);
}
