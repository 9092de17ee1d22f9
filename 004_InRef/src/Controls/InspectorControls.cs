/*
 * Provides editor subclasses of standard WPF list, tab and splitter controls, together with a
 * collapsible inspector section. The list and tab controls create the matching Editor item
 * containers and keep the stock automation peers for themselves. Their item containers,
 * EditorListViewItem and EditorTabItem, return SuppressedAutomationPeer instead. InspectorSection
 * adds an expanded flag and a summary value, and looks up its default style by its own type.
 */
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;

namespace InRef.Controls;

public class EditorListViewItem : ListViewItem
{
    protected override AutomationPeer OnCreateAutomationPeer() => new SuppressedAutomationPeer(this);
}

public class EditorListView : ListView
{
    /// <summary>
    /// Items that are already EditorListViewItem instances are used directly; others get a new
    /// container.
    /// </summary>
    protected override DependencyObject GetContainerForItemOverride() => new EditorListViewItem();
    protected override bool IsItemItsOwnContainerOverride(object item) => item is EditorListViewItem;
    protected override AutomationPeer OnCreateAutomationPeer() => new ListViewAutomationPeer(this);
}

public class EditorTabControl : TabControl
{
    protected override DependencyObject GetContainerForItemOverride() => new EditorTabItem();
    protected override bool IsItemItsOwnContainerOverride(object item) => item is EditorTabItem;
    protected override AutomationPeer OnCreateAutomationPeer() => new TabControlAutomationPeer(this);
}

public class EditorTabItem : TabItem
{
    protected override AutomationPeer OnCreateAutomationPeer() => new SuppressedAutomationPeer(this);
}

public class EditorGridSplitter : GridSplitter
{
    protected override AutomationPeer OnCreateAutomationPeer() => new GridSplitterAutomationPeer(this);
}

public class InspectorSection : HeaderedContentControl
{
    /// <summary>
    /// Starts expanded and binds two-way by default, so a bound view model sees the section being
    /// collapsed or expanded.
    /// </summary>
    public static readonly DependencyProperty IsExpandedProperty =
        DependencyProperty.Register(
            nameof(IsExpanded),
            typeof(bool),
            typeof(InspectorSection),
            new FrameworkPropertyMetadata(true, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

    public static readonly DependencyProperty SummaryProperty =
        DependencyProperty.Register(
            nameof(Summary),
            typeof(object),
            typeof(InspectorSection),
            new PropertyMetadata(null));

    static InspectorSection()
    {
        // Makes WPF look up the theme style keyed by InspectorSection rather than inheriting the
        // HeaderedContentControl style.
        DefaultStyleKeyProperty.OverrideMetadata(
            typeof(InspectorSection),
            new FrameworkPropertyMetadata(typeof(InspectorSection)));
    }

    public bool IsExpanded
    {
        get => (bool)GetValue(IsExpandedProperty);
        set => SetValue(IsExpandedProperty, value);
    }

    public object Summary
    {
        get => GetValue(SummaryProperty);
        set => SetValue(SummaryProperty, value);
    }
}
