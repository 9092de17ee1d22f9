/*
 * Makes text boxes invisible to UI Automation unless they carry an AutomationId. List boxes keep
 * their standard peer but generate EditorListBoxItem containers, whose peers are suppressed.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;

namespace InRef.Controls;

/// <summary>Opaque interaction host for editable serialized window content.</summary>
public class EditorTextBox : TextBox
{
    /// <summary>
    /// WPF caches the peer after it is first created, so the AutomationId must be set before UI
    /// Automation first asks for it.
    /// </summary>
    protected override AutomationPeer OnCreateAutomationPeer() =>
        string.IsNullOrWhiteSpace(AutomationProperties.GetAutomationId(this))
            ? new InRef.Controls.SuppressedAutomationPeer(this)
            : new TextBoxAutomationPeer(this);
}

/// <summary>Transparent list container for serializable editor content.</summary>
public class EditorListBox : ListBox
{
    protected override DependencyObject GetContainerForItemOverride() => new EditorListBoxItem();

    protected override bool IsItemItsOwnContainerOverride(object item) => item is EditorListBoxItem;

    protected override AutomationPeer OnCreateAutomationPeer() => new ListBoxAutomationPeer(this);
}
