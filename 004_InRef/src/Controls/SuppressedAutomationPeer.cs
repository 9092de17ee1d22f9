using System.Collections.Generic;
using System.Windows;
using System.Windows.Automation.Peers;

namespace InRef.Controls;

/// <summary>An automation peer that is neither a control element nor a content element
/// and carries no automation identity of its own.</summary>
internal sealed class SuppressedAutomationPeer : FrameworkElementAutomationPeer
{
    public SuppressedAutomationPeer(FrameworkElement owner)
        : base(owner)
    {
    }

    /// <summary>
    /// Class name still comes from the owner type, so the node can be identified in tooling without
    /// an automation id.
    /// </summary>
    protected override string GetClassNameCore() =>
        Owner?.GetType().Name ?? string.Empty;

    protected override AutomationControlType GetAutomationControlTypeCore() =>
        AutomationControlType.Custom;

    // Empty so this peer never exposes an automation identity of its own.
    protected override string GetAutomationIdCore() => string.Empty;

    /// <summary>
    /// Excluded from both control and content views, so UI Automation clients that use those views
    /// skip this node while its children stay reachable.
    /// </summary>
    protected override bool IsControlElementCore() => false;

    protected override bool IsContentElementCore() => false;

    protected override List<AutomationPeer> GetChildrenCore() =>
        base.GetChildrenCore();
}
