/*
 * Runs UI Automation regression checks against the editor's WPF controls and throws
 * InvalidOperationException at the first broken expectation. Run first checks the peer type and
 * patterns of a standalone button and list. It then calls two deeper checks. One lays out an items
 * control of 64 buttons and checks that its wrapper peer exposes those buttons directly and keeps
 * the same peers after a transform. The other hosts a 10,000-item virtualized list in a real
 * window and reaches an offscreen item through the ItemContainer, VirtualizedItem and
 * SelectionItem patterns. Each check builds its own controls, so none of them shares state with
 * another.
 */
namespace InRef.Services;

using InRef.Controls;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Automation.Provider;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Markup;
using System.Windows.Media;

internal static class EditorAutomationPeerRegressionChecks
{
    /// <summary>
    /// WM_GETOBJECT, the message accessibility clients send to a window to ask for its automation
    /// object.
    /// </summary>
    private const uint WmGetObject = 0x003D;
    /// <summary>
    /// Exclusive upper bound on the virtualized list's immediate peer count, far below its 10,000
    /// items. Exceeding it means the peer tree is exposing unrealized items.
    /// </summary>
    private const int MaximumImmediateChildren = 128;
    /// <summary>
    /// With a 160-pixel viewport and 20-pixel rows, about 8 rows are visible, so index 128 starts
    /// offscreen and unrealized.
    /// </summary>
    private const int KnownOffscreenIndex = 128;

    [DllImport("user32.dll", EntryPoint = "SendMessage", CharSet = CharSet.Unicode)]
    private static extern nint SendMessage(nint window, uint message, nint wParam, nint lParam);

    /// <summary>
    /// The order matters only for diagnosis, because the first failed Require throws and no later
    /// check runs.
    /// </summary>
    internal static void Run()
    {
        var button = new EditorButton { Content = "Open" };
        AutomationProperties.SetName(button, "Open board");
        var buttonPeer = RequirePeer(button);
        Require(buttonPeer is ButtonAutomationPeer,
            "An actionable editor button did not create the built-in Button automation peer.");
        Require(buttonPeer.GetAutomationControlType() == AutomationControlType.Button,
            "An editor button did not expose the Button automation control type.");
        Require(buttonPeer.GetPattern(PatternInterface.Invoke) != null,
            "An editor button did not expose the Invoke pattern.");

        var list = new EditorListBox
        {
            SelectionMode = SelectionMode.Extended,
            Width = 240,
            Height = 160
        };
        AutomationProperties.SetName(list, "Board objects");
        list.Items.Add("First object");
        list.Items.Add("Second object");
        // Applies the template and runs layout before the peer is created, so the list has a
        // visual tree and realized containers for the peer to report.
        list.ApplyTemplate();
        list.Measure(new Size(240, 160));
        list.Arrange(new Rect(0, 0, 240, 160));
        list.UpdateLayout();

        var listPeer = RequirePeer(list);
        Require(listPeer is ListBoxAutomationPeer,
            "The editor list surface did not create the built-in List automation peer.");
        Require(listPeer.GetAutomationControlType() == AutomationControlType.List,
            "The editor list did not expose the List automation control type.");
        Require(listPeer.GetPattern(PatternInterface.Selection) != null,
            "The editor list did not expose the Selection pattern.");
        // Calls the non-public CreateItemAutomationPeer through reflection to build the first
        // item's peer. If the method is not found, the null-conditional call yields null and the
        // pattern test fails the check.
        Require(typeof(ListBoxAutomationPeer).GetMethod(
            "CreateItemAutomationPeer",
            System.Reflection.BindingFlags.Instance |
            System.Reflection.BindingFlags.NonPublic)?.Invoke(listPeer, [list.Items[0]]) is AutomationPeer itemPeer &&
            itemPeer.GetPattern(PatternInterface.SelectionItem) != null,
            "The editor list did not create selectable item peers.");

        VerifyPresentationDescendants();
        VerifyVirtualizedListNavigation();
    }

    private static void VerifyPresentationDescendants()
    {
        var host = new Grid();
        var itemsControl = new EditorItemsControl();
        // 64 buttons at 20 pixels each need 1280 pixels, which fits the 1600-pixel host, so every
        // container is arranged.
        var buttons = Enumerable.Range(0, 64).Select(index => new EditorButton
        {
            Content = $"Action {index}",
            Height = 20
        }).ToArray();
        foreach (var button in buttons)
        {
            itemsControl.Items.Add(button);
        }

        host.Children.Add(itemsControl);
        host.Measure(new Size(320, 1600));
        host.Arrange(new Rect(0, 0, 320, 1600));
        host.UpdateLayout();

        var panelPeer = RequirePeer(itemsControl);
        Require(panelPeer is SuppressedAutomationPeer,
            "The items presentation lost the raw-tree wrapper that exposes its nested actions.");
        var presenter = itemsControl.ItemContainerGenerator.ContainerFromIndex(0) as EditorContentPresenter;
        Require(presenter is not null,
            "The automation fixture did not realize its normal presentation containers.");
        // The content presenter must produce no peer of its own, so each button is reported once
        // under the wrapper and not also under a presenter.
        Require(UIElementAutomationPeer.CreatePeerForElement(presenter!) == null,
            "A decorative content presenter still contributes a redundant automation event source.");
        // CreatePeerForElement returns the element's cached peer, so a reference match shows the
        // host's single child is the same wrapper instance.
        Require(new FrameworkElementAutomationPeer(host).GetChildren() is { Count: 1 } topLevel &&
            ReferenceEquals(topLevel[0], panelPeer),
            "The items presentation wrapper was disconnected from its automation parent.");

        var actions = panelPeer.GetChildren();
        Require(actions?.Count == buttons.Length &&
            actions.All(peer => peer is ButtonAutomationPeer),
            "Flattening presentation wrappers hid or duplicated an actionable descendant.");
        for (var index = 0; index < buttons.Length; index++)
        {
            // The order and identity must match the buttons' own peers, so wrapper flattening can
            // neither reorder nor rewrap an action.
            Require(ReferenceEquals(actions[index], RequirePeer(buttons[index])) &&
                actions[index].GetPattern(PatternInterface.Invoke) is IInvokeProvider,
                "A presentation descendant lost its stable Invoke peer.");
        }

        // Changes only the render transform, which does not alter the children. The cached child
        // list read below must then hold the same peer instances.
        itemsControl.RenderTransform = new TranslateTransform(1, 1);
        host.UpdateLayout();
        // Reads the non-public GetChildrenCore result through reflection and compares it, element
        // by element, with the list captured earlier.
        var cachedActions = typeof(UIElementAutomationPeer).GetMethod(
            "GetChildrenCore",
            System.Reflection.BindingFlags.Instance |
            System.Reflection.BindingFlags.NonPublic)!.Invoke(panelPeer, null) as List<AutomationPeer>;
        Require(cachedActions != null && cachedActions.SequenceEqual(actions),
            "A presentation transform rebuilt otherwise unchanged actionable peers.");
    }

    private static void VerifyVirtualizedListNavigation()
    {
        const int itemCount = 10_000;
        var list = new EditorListBox
        {
            Width = 240,
            Height = 160,
            SelectionMode = SelectionMode.Extended,
            ItemsSource = Enumerable.Range(0, itemCount).Select(index => $"Object {index:00000}").ToArray(),
            ItemContainerStyle = new Style(typeof(ListBoxItem))
        };
        // A fixed 20-pixel row height makes the viewport hold 160 / 20 = 8 rows, which keeps the
        // realized set small and predictable.
        list.ItemContainerStyle.Setters.Add(new Setter(FrameworkElement.HeightProperty, 20.0));
        VirtualizingPanel.SetIsVirtualizing(list, true);
        VirtualizingPanel.SetVirtualizationMode(list, VirtualizationMode.Recycling);
        ScrollViewer.SetCanContentScroll(list, true);
        // A minimal template whose ScrollViewer scrolls by item, so the VirtualizingStackPanel
        // below realizes only the rows in view.
        list.Template = (ControlTemplate)XamlReader.Parse(
            """
            <ControlTemplate xmlns="http://schemas.microsoft.com/winfx/2006/xaml/presentation" TargetType="ListBox">
                <ScrollViewer CanContentScroll="True"><ItemsPresenter /></ScrollViewer>
            </ControlTemplate>
            """);
        list.ItemsPanel = (ItemsPanelTemplate)XamlReader.Parse(
            """
            <ItemsPanelTemplate xmlns="http://schemas.microsoft.com/winfx/2006/xaml/presentation">
                <VirtualizingStackPanel />
            </ItemsPanelTemplate>
            """);

        // Hosts the list in a real window handle, so window messages and automation requests reach
        // it as in the running editor. The using declaration destroys the window when the method
        // returns.
        using var source = new HwndSource(new HwndSourceParameters("InRef automation regression")
        {
            Width = 240,
            Height = 160,
            WindowStyle = unchecked((int)0x80000000)
        });
        source.RootVisual = list;
        list.ApplyTemplate();
        list.Measure(new Size(240, 160));
        list.Arrange(new Rect(0, 0, 240, 160));
        list.UpdateLayout();

        // Sends WM_GETOBJECT to the hosting window before the peer is read, as an automation
        // client would when it first attaches.
        SendMessage(source.Handle, WmGetObject, IntPtr.Zero, new IntPtr(-25));

        var peer = RequirePeer(list);
        var immediateChildren = peer.GetChildren();
        // A non-empty count below the bound shows the peer exposes only realized rows and not all
        // 10,000 items.
        Require(immediateChildren is { Count: > 0 and < MaximumImmediateChildren },
            $"The 10,000-item list exposed {immediateChildren?.Count ?? 0} immediate peers instead of its bounded realized viewport.");
        var containerProvider = peer.GetPattern(PatternInterface.ItemContainer) as IItemContainerProvider;
        Require(containerProvider != null &&
            peer.GetPattern(PatternInterface.Selection) is ISelectionProvider,
            "The virtualized list lost its built-in ItemContainer or Selection pattern.");

        // Confirms the precondition that the target row is not yet realized. Without it, the
        // realization check below would prove nothing.
        Require(list.ItemContainerGenerator.ContainerFromIndex(KnownOffscreenIndex) == null,
            "The requested offscreen automation item was already realized.");
        var offscreenItem = (string)list.Items[KnownOffscreenIndex]!;
        // A null start element makes the search begin from the first item. It matches by the name
        // string, which must succeed even though no container exists.
        var itemProvider = containerProvider!.FindItemByProperty(
            null,
            AutomationElementIdentifiers.NameProperty.Id,
            offscreenItem);
        Require(itemProvider != null,
            "ItemContainer could not find an offscreen item by its name.");

        var virtualizedItem = itemProvider!.GetPatternProvider(VirtualizedItemPatternIdentifiers.Pattern.Id)
            as IVirtualizedItemProvider;
        Require(virtualizedItem != null,
            "The offscreen item did not retain its VirtualizedItem access pattern.");
        // Realizing the item should bring its container into the generator. UpdateLayout lets that
        // happen before index 128 is checked again.
        virtualizedItem!.Realize();
        list.UpdateLayout();
        Require(list.ItemContainerGenerator.ContainerFromIndex(KnownOffscreenIndex) != null,
            "The offscreen automation item could not be realized through its VirtualizedItem pattern.");

        var selectionItem = itemProvider.GetPatternProvider(SelectionItemPatternIdentifiers.Pattern.Id)
            as ISelectionItemProvider;
        Require(selectionItem != null,
            "The offscreen item did not retain its SelectionItem pattern.");
        // Selection through the automation provider must change the list's own SelectedItem, which
        // is compared with the same string instance by Equals.
        selectionItem!.Select();
        Require(Equals(list.SelectedItem, offscreenItem),
            "Selecting an offscreen automation item did not update the list selection.");

        // Even after the viewport moves to index 128, the immediate children must stay within the
        // same bound.
        var childrenAfterNavigation = peer.GetChildren();
        Require(childrenAfterNavigation is { Count: > 0 and < MaximumImmediateChildren },
            "Offscreen item access expanded the immediate automation tree to the complete board.");
    }

    /// <summary>
    /// Returns the element's peer or throws with the element's type name. Callers can then use the
    /// result without null checks.
    /// </summary>
    private static AutomationPeer RequirePeer(UIElement element)
    {
        return UIElementAutomationPeer.CreatePeerForElement(element) ??
            throw new InvalidOperationException(
                $"{element.GetType().Name} did not create an automation peer.");
    }

    private static void Require(bool condition, string message)
    {
        if (!condition)
        {
            throw new InvalidOperationException(message);
        }
    }
}
