/*
 * Drives a WPF visual smoke test of the asset library's cart trigger and full-panel cart review,
 * and parses the command line that starts these smoke runs. AssertCartPanel runs one long scripted
 * sequence against a live window and view model: open the empty cart, add a store fixture, reopen,
 * press Escape, remove, re-add, clear, corrupt the storage and reset it, and check compact and
 * narrow layouts. Each step relies on the cart state the step before it left, starting from an
 * empty cart. The helpers check panel fill, icon tint and rendered icon pixels, find buttons by
 * automation id, and reload persisted cart counts through a fresh view model. TryRunFromArgs first
 * offers the arguments to the other smoke runners, then turns its own switch into a Run or
 * RunOwnedTiles call with an exit code.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using InRef.Models.AssetLibrary;
using InRef.Services;
using InRef.Services.AssetLibrary;
using InRef.UI;
using InRef.ViewModels;
using InRef.ViewModels.AssetLibrary;
using InRef.Windows;

namespace InRef.Systems.Diagnostics.Smoke;

public static partial class AssetLibraryVisualSmokeHarness
{
    /// <summary>
    /// Returns an anonymous summary of the cart smoke, with bounds, counts and the three PNG
    /// capture results. It takes the cart from an empty, standalone state back to the same state,
    /// restoring the original selection before AssertLocalCartFlow runs. The window, view model,
    /// board bridge and cart storage file are shared and changed in place throughout.
    /// </summary>
    private static object AssertCartPanel(
        LocalAssetLibraryWindow window,
        FrameworkElement renderHost,
        LocalAssetLibraryViewModel viewModel,
        string previewPath,
        string outputDirectory,
        RecordingBoardBridge boardBridge,
        string cartStoragePath)
    {
        // Lays out at the narrow size first so the trigger, top bar and hosts have real sizes
        // before any bounds or pixels are read.
        Layout(renderHost, NarrowWidth, NarrowHeight);
        // Finds the top-bar cart trigger by automation id. The label only appears in the error
        // message.
        var cartButton = CartAction(renderHost, "AssetLibrary.CartMenu", "Cart");
        // Uses the named element when there is one, and otherwise the single descendant with the
        // top-bar automation id. Single throws if there are none or several.
        var topBar = window.FindName("TopBar") as FrameworkElement
            ?? Descendants(renderHost).OfType<FrameworkElement>().Single(static element => AutomationProperties.GetAutomationId(element) == "AssetLibrary.TopBar");
        var browsePage = window.FindName("BrowsePage") as FrameworkElement
            ?? throw new InvalidOperationException("The Vault did not expose its browse-page host.");
        var cartHost = window.FindName("CartPageHost") as ContentControl
            ?? throw new InvalidOperationException("The Vault did not expose its full-panel cart host.");
        // Saves the selection and category so the test can later prove that opening and closing
        // the cart leaves them unchanged.
        var originalEntry = viewModel.SelectedEntry;
        var selectedFilter = viewModel.SelectedFilter;
        // Expects the trigger's content to be a Grid with exactly one Border child, which acts as
        // the count badge. A missing Grid or Border throws before the cast.
        var badge = (((cartButton.Content as Grid)?.Children.OfType<Border>().SingleOrDefault()) ?? throw new InvalidOperationException("The Vault cart trigger did not expose its count badge.")) as Border;
        var badgeText = Descendants(badge).OfType<TextBlock>().SingleOrDefault()
            ?? throw new InvalidOperationException("The Vault cart count badge did not expose its text binding.");
        // Collects every TintedIcon under the trigger. The check below requires exactly one, so a
        // content without icons gives an empty array rather than an exception here.
        var cartIcons = cartButton.Content is DependencyObject cartContent ? Descendants(cartContent).OfType<TintedIcon>().ToArray() : Array.Empty<TintedIcon>();
        var cartIcon = cartIcons.SingleOrDefault();
        // Counts pixels only when an icon exists. A missing icon gives 0, and the Require below
        // then fails on cartIcons.Length as well.
        int emptyVisiblePixelCount = cartIcon is null ? 0 : CountVisibleCartIconPixels(cartIcon);
        // Empty-state rule: the trigger reads "Cart (0)", shows the shared frozen ToolbarCart
        // bitmap tinted with Brush.Icon, renders more than 8 visible pixels, and keeps the badge
        // hidden even though its text is "0".
        Require(cartButton.IsVisible
            && AutomationProperties.GetName(cartButton) == "Cart (0)"
            && cartIcons.Length == 1
            && cartIcon is not null
            && cartIcon.Source is BitmapSource { IsFrozen: true }
            && ReferenceEquals(cartIcon.Source, Icons.ToolbarCart)
            && CartIconTintMatchesResource(cartIcon, "Brush.Icon")
            && emptyVisiblePixelCount > 8
            && badge.Visibility != Visibility.Visible
            && badgeText.Text == "0",
            "The empty Vault cart lost its shared cart icon, accessible name, or hidden-zero badge.");
        // Records how many windows are visible before the cart opens. AssertFullCartPanel compares
        // against it to prove the cart opened inside the existing window and not as a new one.
        int preexistingVisibleWindows = Application.Current.Windows.OfType<Window>().Count(static candidate => candidate.IsVisible);

        // Counts every Click that reaches the trigger. The count is returned as
        // OpeningHandlerCount.
        int openingHandlerCount = 0;
        // handledEventsToo means clicks still count when the button's own handler marks them
        // handled.
        cartButton.AddHandler(ButtonBase.ClickEvent, new RoutedEventHandler((_, _) => ++openingHandlerCount), handledEventsToo: true);
        // Opens the cart by raising a routed Click on the real trigger, so the button's own wiring
        // runs. It throws when the trigger is disabled instead of clicking a dead control. It then
        // re-lays out at NarrowWidth, which later steps that test other widths must undo.
        void openCart()
        {
            if (!cartButton.IsEnabled)
            {
                throw new InvalidOperationException("The Vault cart command was disabled during the visual smoke.");
            }
            cartButton.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent, cartButton));
            Layout(renderHost, NarrowWidth, NarrowHeight);
        }
        // Checks that the panel's Close button exists and is enabled, but hides the page through
        // the window's HideCartPage method rather than by clicking Close.
        void closeCart()
        {
            if (!CartAction(renderHost, "AssetLibrary.Cart.Close", "Close cart").IsEnabled)
            {
                throw new InvalidOperationException("The Vault cart close command was disabled during the visual smoke.");
            }
            InvokeProductViewportMethod(window, "HideCartPage");
            Layout(renderHost, NarrowWidth, NarrowHeight);
        }

        openCart();
        // Captures the review view once, after the first open. Later checks reuse this reference,
        // so they assume the host keeps the same content object across opens.
        var cartPage = cartHost.Content as FrameworkElement
            ?? throw new InvalidOperationException("The cart host did not contain a review view.");
        // Keeps the empty panel's bounds for the summary's PanelBounds.Empty.
        var emptyBounds = AssertFullCartPanel(renderHost, cartHost, cartPage, topBar, browsePage, preexistingVisibleWindows);
        Require(Descendants(cartPage).OfType<TextBlock>()
            .Any(text => text.IsVisible && text.Text == "Your cart is empty"),
            "Opening the empty cart did not reveal its empty-state UI.");
        var emptyCapture = Render(renderHost, Path.Combine(outputDirectory, "asset-library-cart-empty.png"), NarrowWidth, NarrowHeight);
        closeCart();
        // Reference equality proves the view model still holds the same entry and filter objects,
        // not just equal values.
        Require(ReferenceEquals(viewModel.SelectedEntry, originalEntry) && ReferenceEquals(viewModel.SelectedFilter, selectedFilter),
            "Opening and leaving the empty cart changed the selected asset or category.");

        // Builds a purchasable store entry. Its title and offer label are the texts later looked
        // for in the rendered cart review, and its AssetId forms the checkout button's automation
        // id.
        var entry = new LocalAssetLibraryEntry
        {
            AssetId = "cart-ui-smoke",
            ProviderId = "cart-ui-smoke-store",
            ProviderDisplayName = "Cart UI smoke store",
            Origin = LocalAssetLibraryOrigin.Store,
            Availability = LocalAssetLibraryAvailability.Purchasable,
            UseMode = LocalAssetLibraryUseMode.Acquire,
            Kind = LocalAssetLibraryContentKind.Image,
            Title = "Basalt Study",
            Description = "Full-panel cart rendering fixture.",
            OfferLabel = "£9.00",
            PreviewFilePath = previewPath
        };
        // Selecting the fixture and showing the product page makes the primary action target this
        // entry for the adds below.
        viewModel.SelectedEntry = entry;
        InvokeProductViewportMethod(window, "ShowProductPage");
        Layout(renderHost, NarrowWidth, NarrowHeight);
        var productPage = window.FindName("ProductPage") as FrameworkElement
            ?? throw new InvalidOperationException("The Vault product page was missing.");
        var primaryAction = CartAction(renderHost, "AssetLibrary.PrimaryAction", "Add to Cart");
        // Adds through a routed Click on the product page's primary action. It then waits up to 5
        // seconds for CartCount to reach exactly 1, so it only works when the cart was empty
        // beforehand.
        void addToCart(string description)
        {
            primaryAction.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent, primaryAction));
            WaitForCondition(() => viewModel.CartCount == 1, TimeSpan.FromSeconds(5), description);
        }

        addToCart("routed full-panel cart add");
        // cartIcon is non-null here because the empty-state Require above demanded exactly one
        // icon.
        var populatedVisibleCartIconPixelCount = CountVisibleCartIconPixels(cartIcon);
        // Populated-state rule: the name becomes "Cart (1)", the same icon bitmap switches to the
        // Brush.IconAccent tint, and the badge becomes visible showing "1".
        Require(AutomationProperties.GetName(cartButton) == "Cart (1)"
            && ReferenceEquals(cartIcon.Source, Icons.ToolbarCart)
            && CartIconTintMatchesResource(cartIcon, "Brush.IconAccent")
            && populatedVisibleCartIconPixelCount > 8
            && badge.Visibility == Visibility.Visible
            && badgeText.Text == "1",
            "Adding a cart item did not update the shared trigger icon, accessible name, and badge.");

        openCart();
        var populatedBounds = AssertFullCartPanel(renderHost, cartHost, cartPage, topBar, browsePage, preexistingVisibleWindows);
        // Snapshots only visible TextBlock texts, so hidden templates cannot satisfy the title and
        // price checks.
        var renderedTexts = Descendants(cartPage).OfType<TextBlock>().Where(static text => text.IsVisible).Select(static text => text.Text).ToArray();
        var checkoutAction = CartAction(cartPage, $"AssetLibrary.Cart.Checkout.{entry.AssetId}", "Checkout");
        var removeAction = CartAction(cartPage, "AssetLibrary.Cart.Remove", "Remove");
        var clearAction = CartAction(cartPage, "AssetLibrary.Cart.Clear", "Clear cart");
        // Records each cart action's bounds relative to the cart page. The Require below allows 1
        // pixel of slack on every edge: on a 400-wide page, a Right edge of 400.8 passes and 401.2
        // fails.
        var safeActionLayout = new[] { checkoutAction, removeAction, clearAction }
            .Select(action => new
            {
                AutomationId = AutomationProperties.GetAutomationId(action),
                Bounds = ProductViewportBounds(action, cartPage)
            })
            .ToArray();
        // Checkout must be visible but disabled, while Remove and Clear are enabled. InsertCount
        // of 0 shows that adding to the cart put nothing on the board.
        Require(viewModel.CartCount == 1
            && boardBridge.InsertCount == 0
            && renderedTexts.Contains("Basalt Study", StringComparer.Ordinal)
            && renderedTexts.Any(static text => text.Contains("£9.00", StringComparison.Ordinal))
            && checkoutAction.IsVisible && !checkoutAction.IsEnabled
            && removeAction.IsVisible && removeAction.IsEnabled
            && clearAction.IsVisible && clearAction.IsEnabled
            && safeActionLayout.All(safeActionLayoutBounds =>
                safeActionLayoutBounds.Bounds.Left >= -1.0
                && safeActionLayoutBounds.Bounds.Top >= -1.0
                && safeActionLayoutBounds.Bounds.Right <= cartPage.ActualWidth + 1.0
                && safeActionLayoutBounds.Bounds.Bottom <= cartPage.ActualHeight + 1.0),
            "The full cart review lost its item, saved offer, safe checkout, or remove/clear actions.");
        // Reloads the cart from storage into a separate view model, so a count of 1 proves the add
        // was written to disk, not just held in memory.
        int reloadedCount = ReloadedCartCount(viewModel.RootPath, cartStoragePath, expectedTitle: entry.Title);
        Require(reloadedCount == 1, "The real Add to Cart action did not persist the queued item.");
        var populatedCapture = Render(renderHost, Path.Combine(outputDirectory, "asset-library-cart-populated.png"), NarrowWidth, NarrowHeight);
        closeCart();
        // After leaving the cart, the product page must be showing again with the same entry and
        // category as before.
        Require(ReferenceEquals(viewModel.SelectedEntry, entry)
            && ReferenceEquals(viewModel.SelectedFilter, selectedFilter)
            && productPage.IsVisible,
            "Leaving the populated cart did not restore the selected product and category.");

        // Reopens the cart to test keyboard exit. The Escape event is raised on the window surface
        // as a PreviewKeyDown, which needs a live PresentationSource to construct.
        openCart();
        var visualRootForPreview = window.FindName("WindowSurface") as FrameworkElement
            ?? throw new InvalidOperationException("The cart keyboard smoke could not find the Vault window surface.");
        var previewSource = PresentationSource.FromVisual(visualRootForPreview)
            ?? throw new InvalidOperationException("The cart keyboard smoke did not have a native presentation source.");
        var escapeEvent = new KeyEventArgs(Keyboard.PrimaryDevice, previewSource, Environment.TickCount, Key.Escape)
        {
            RoutedEvent = Keyboard.PreviewKeyDownEvent
        };
        // Raising the preview event on the surface lets a window-level preview handler close the
        // cart. The 50 ms pump lets any queued focus or visibility updates run before the checks.
        visualRootForPreview.RaiseEvent(escapeEvent);
        PumpDispatcher(TimeSpan.FromMilliseconds(50));
        Layout(renderHost, NarrowWidth, NarrowHeight);
        // Handled shows something consumed Escape. The cart host must be hidden, the top bar,
        // browse and product pages visible again, the entry kept, and keyboard focus back on the
        // cart trigger.
        Require(escapeEvent.Handled
            && !cartHost.IsVisible
            && topBar.IsVisible
            && browsePage.IsVisible
            && productPage.IsVisible
            && ReferenceEquals(viewModel.SelectedEntry, entry)
            && cartButton.IsFocused,
            "Escape did not leave the cart, preserve the product page, and return focus to Cart.");

        openCart();
        // Looks up Remove again after reopening rather than reusing the earlier reference, so the
        // click reaches the button the panel holds now.
        removeAction = CartAction(cartPage, "AssetLibrary.Cart.Remove", "Remove");
        removeAction.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent, removeAction));
        // Waits until storage reloads as empty and the trigger shows the zero state, while the
        // cart review stays open. The same conditions are checked again after a short pump so the
        // state still holds once pending work has run.
        WaitForCondition(() => ReloadedCartCount(viewModel.RootPath, cartStoragePath) == 0
            && cartHost.IsVisible
            && badge.Visibility != Visibility.Visible
            && badgeText.Text == "0"
            && AutomationProperties.GetName(cartButton) == "Cart (0)",
            TimeSpan.FromSeconds(5), "routed full-panel cart remove");
        PumpDispatcher(TimeSpan.FromMilliseconds(50));
        int removedCount = ReloadedCartCount(viewModel.RootPath, cartStoragePath);
        Require(removedCount == 0
            && cartHost.IsVisible
            && badge.Visibility != Visibility.Visible
            && badgeText.Text == "0"
            && AutomationProperties.GetName(cartButton) == "Cart (0)",
            "Remove did not persist an empty cart while retaining the cart review.");
        closeCart();
        // Once the last item is gone, the tint must fall back from the accent brush to Brush.Icon.
        Require(CartIconTintMatchesResource(cartIcon, "Brush.Icon"),
            "Removing the last item did not reset the cart icon tint.");
        // Re-adds the fixture for the Clear test. clearFixtureCount must be 1, which is checked
        // together with the cleared count below.
        addToCart("routed cart re-add");
        int clearFixtureCount = ReloadedCartCount(viewModel.RootPath, cartStoragePath, expectedTitle: entry.Title);

        openCart();
        clearAction = CartAction(cartPage, "AssetLibrary.Cart.Clear", "Clear cart");
        clearAction.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
        // Clear must empty the stored cart and hide the badge while the review stays open. The
        // later check also requires that clearing inserts nothing on the board.
        WaitForCondition(() => ReloadedCartCount(viewModel.RootPath, cartStoragePath) == 0
            && cartHost.IsVisible
            && badge.Visibility != Visibility.Visible
            && badgeText.Text == "0",
            TimeSpan.FromSeconds(5), "routed clear cart");
        PumpDispatcher(TimeSpan.FromMilliseconds(50));
        int clearedCount = ReloadedCartCount(viewModel.RootPath, cartStoragePath);
        Require(clearFixtureCount == 1 && clearedCount == 0
            && badge.Visibility != Visibility.Visible
            && badgeText.Text == "0"
            && boardBridge.InsertCount == 0,
            "Clear cart did not persist an empty queue without inserting on the board.");
        closeCart();

        // A corrupt cart must expose a recoverable state for an empty queue.
        File.WriteAllText(cartStoragePath, "{\"SchemaVersion\":999,\"Items\":[]}");
        // Triggers a cart operation against the rewritten file. The test expects the view model to
        // report HasCartError within 5 seconds instead of throwing.
        primaryAction.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent, primaryAction));
        WaitForCondition(() => viewModel.HasCartError,
            TimeSpan.FromSeconds(5), "routed corrupt cart storage error");
        openCart();
        // The error container and its message text are found by automation id. Single requires
        // each to be unique in the cart page.
        var errorState = Descendants(cartPage).OfType<FrameworkElement>()
            .Single(static element => AutomationProperties.GetAutomationId(element) == "AssetLibrary.Cart.ErrorState");
        var errorText = Descendants(cartPage).OfType<TextBlock>()
            .Single(static element => AutomationProperties.GetAutomationId(element) == "AssetLibrary.Cart.Error");
        var resetAction = CartAction(cartPage, "AssetLibrary.Cart.Reset", "Reset cart");
        // The corrupt cart must show zero items, show the view model's exact CartError text, and
        // offer an enabled Reset action.
        Require(viewModel.CartCount == 0
            && viewModel.HasCartError
            && errorState.IsVisible
            && errorText.Text == viewModel.CartError
            && resetAction.IsVisible
            && resetAction.IsEnabled,
            "An empty corrupt cart did not expose its storage error and enabled reset action.");
        // After Reset and a 25 ms pump, a fresh LocalAssetCartStore must load an empty list from
        // the same path. This proves the file on disk was replaced, not only the in-memory error
        // flag cleared.
        resetAction.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent, resetAction));
        PumpDispatcher(TimeSpan.FromMilliseconds(25));
        Require(viewModel.CartCount == 0
            && !viewModel.HasCartError
            && !errorState.IsVisible
            && new LocalAssetCartStore(cartStoragePath).Load().Count == 0,
            "The cart reset action did not replace corrupt storage with a valid empty cart.");
        closeCart();

        // Exercise the same cart in a deliberately cramped header: the trigger
        // keeps its icon shape and does not clip outside the viewport.
        addToCart("cart narrow-layout fixture add");
        // Docked presentation with a 200-wide layout forces the top bar into its tightest
        // arrangement.
        window.SetWorkspaceHostPresentation(LocalAssetLibraryHostPresentation.Docked);
        Layout(renderHost, 200, NarrowHeight);
        var compactButtonBounds = ProductViewportBounds(cartButton, topBar);
        double compactTopBarWidth = topBar.ActualWidth;
        // The trigger's width must stay within 0.5 of the action-bar control-height token, keeping
        // it square. With a token of 32, widths from 31.5 to 32.5 pass. Its left and right edges
        // must also stay inside the top bar's width with the same tolerance.
        double compactButtonDimension = (double)cartButton.FindResource("Token.Size.ActionBar.ControlHeight");
        Require(cartButton.IsVisible
            && Math.Abs(cartButton.ActualWidth - compactButtonDimension) <= 0.5
            && compactButtonBounds.Left >= -0.5
            && compactButtonBounds.Right <= compactTopBarWidth + 0.5,
            "The compact cart trigger escaped the Vault top bar.");

        // At a narrow but usable viewport, reopening keeps the full-panel cart
        // review and every action fully clear of its horizontal edges.
        Layout(renderHost, 240, NarrowHeight);
        // openCart lays out at NarrowWidth, so the 240-wide layout is applied again right after
        // opening before any bounds are measured.
        openCart();
        Layout(renderHost, 240, NarrowHeight);
        var populatedNarrowBounds = AssertFullCartPanel(renderHost, cartHost, cartPage, topBar, browsePage, preexistingVisibleWindows);
        // Checks every visible button in the review, not just the three named actions, and only on
        // the horizontal axis, with 1 pixel of slack.
        Require(Descendants(cartPage).OfType<Button>()
            .Where(static button => button.IsVisible)
            .ToArray()
            .All(button =>
            {
                var safeActionNarrowLayoutBounds = ProductViewportBounds(button, cartPage);
                return safeActionNarrowLayoutBounds.Left >= -1.0
                    && safeActionNarrowLayoutBounds.Right <= cartPage.ActualWidth + 1.0;
            }),
            "The narrow full-panel cart clipped an action horizontally.");
        var populatedNarrowCapture = Render(renderHost, Path.Combine(outputDirectory, "asset-library-cart-populated-narrow.png"), 240, NarrowHeight);

        // Clean up the temporary cart queue and return the window to its standalone state.
        var clearAfterNarrowAction = CartAction(cartPage, "AssetLibrary.Cart.Clear", "Clear cart");
        clearAfterNarrowAction.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
        WaitForCondition(() => ReloadedCartCount(viewModel.RootPath, cartStoragePath) == 0
            && cartHost.IsVisible
            && badge.Visibility != Visibility.Visible
            && badgeText.Text == "0",
            TimeSpan.FromSeconds(5), "compact cart cleanup");
        closeCart();
        window.SetWorkspaceHostPresentation(LocalAssetLibraryHostPresentation.Standalone);
        InvokeProductViewportMethod(window, "HideProductPage");
        viewModel.SelectedEntry = originalEntry;
        Layout(renderHost, NarrowWidth, NarrowHeight);
        // AssertLocalCartFlow runs after the window is restored and its result is nested in the
        // summary as LocalFlow.
        var localFlow = AssertLocalCartFlow(entry, outputDirectory);

        // The boolean flags are literal values. They are only reached after every Require and
        // WaitForCondition above has run, while counts, bounds, pixel totals and captures carry
        // measured values.
        return new
        {
            EmptyOpened = true,
            EmptyPanelFilled = true,
            PopulatedPanelFilled = true,
            PopulatedNarrowPanelFilled = true,
            CloseRestoredComposition = true,
            SelectionPreserved = true,
            OpenPopupCount = 0,
            TrayCreated = false,
            OpeningHandlerCount = openingHandlerCount,
            AccessibleNameTracksCount = true,
            IconResource = "ToolbarCart",
            EmptyVisibleIconPixels = emptyVisiblePixelCount,
            PopulatedVisibleIconPixels = populatedVisibleCartIconPixelCount,
            CartTintTracksState = true,
            ItemRendered = true,
            ItemTitle = "Basalt Study",
            PriceRendered = true,
            EscapeLeftCart = true,
            EscapeRestoredProduct = true,
            EscapeFocusedTrigger = true,
            PanelBounds = new
            {
                Empty = emptyBounds,
                Populated = populatedBounds,
                PopulatedNarrow = populatedNarrowBounds
            },
            Actions = safeActionLayout,
            Counts = new
            {
                Reloaded = reloadedCount,
                Removed = removedCount,
                ReAdded = clearFixtureCount,
                Cleared = clearedCount
            },
            CompactTrigger = new
            {
                TopBarWidth = compactTopBarWidth,
                Bounds = compactButtonBounds,
                ControlHeight = compactButtonDimension
            },
            CorruptStorageRecovered = true,
            NoCrossWindowSideEffects = true,
            LocalFlow = localFlow,
            BoardInsertCount = boardBridge.InsertCount,
            Captures = new[] { emptyCapture, populatedCapture, populatedNarrowCapture }
        };
    }

    /// <summary>
    /// Checks that the cart host fills its visual parent within 1 pixel at the origin and in size,
    /// that the review fills the host, and that the top bar and browse page are collapsed. It also
    /// requires that no extra window became visible and that no Popup under the render host is
    /// open. It returns the host's bounds relative to that parent for the summary.
    /// </summary>
    private static Rect AssertFullCartPanel(
        FrameworkElement renderHost,
        ContentControl cartHost,
        FrameworkElement cartPage,
        FrameworkElement topBar,
        FrameworkElement browsePage,
        int expectedVisibleWindowCount)
    {
        // The direct visual parent is the panel the cart must replace. A detached host has no
        // parent and throws.
        var panelHost = VisualTreeHelper.GetParent(cartHost) as FrameworkElement
            ?? throw new InvalidOperationException("The cart host was detached from the Vault panel.");
        var bounds = ProductViewportBounds(cartHost, panelHost);
        bool fillsGeneratedPanel = cartHost.IsVisible
            && cartPage.IsVisible
            && AutomationProperties.GetAutomationId(cartPage) == "AssetLibrary.CartPage"
            && topBar.Visibility == Visibility.Collapsed && !topBar.IsVisible
            && browsePage.Visibility == Visibility.Collapsed && !browsePage.IsVisible
            && Math.Abs(bounds.Left) <= 1
            && Math.Abs(bounds.Top) <= 1
            && Math.Abs(bounds.Width - panelHost.ActualWidth) <= 1
            && Math.Abs(bounds.Height - panelHost.ActualHeight) <= 1
            && Math.Abs(cartPage.ActualWidth - cartHost.ActualWidth) <= 1
            && Math.Abs(cartPage.ActualHeight - cartHost.ActualHeight) <= 1
            && Application.Current.Windows.OfType<Window>().Count(static candidate => candidate.IsVisible) == expectedVisibleWindowCount
            && !Descendants(renderHost).OfType<Popup>().Any(static popup => popup.IsOpen);
        // The failure message includes the measured sizes and visibilities so a failed layout can
        // be diagnosed from the report.
        Require(fillsGeneratedPanel,
            $"Clicking Cart did not replace the full Vault panel in place (cart {bounds}, panel {panelHost.ActualWidth:0.#} x {panelHost.ActualHeight:0.#}, view {cartPage.ActualWidth:0.#} x {cartPage.ActualHeight:0.#}, header {topBar.Visibility}, browse {browsePage.Visibility}).");
        return bounds;
    }

    /// <summary>
    /// Returns false for a hidden or fully transparent icon, or when the tint is not a
    /// SolidColorBrush with positive opacity, so an invisible icon never matches. The expected
    /// brush is looked up from the icon's own resource scope, and only Color is compared, not brush
    /// opacity.
    /// </summary>
    private static bool CartIconTintMatchesResource(TintedIcon icon, string resourceKey)
    {
        // The empty and populated states use different theme tokens. Compare
        // against the exact owner-resource brush rather than hard-coding a hue.
        if (icon.Visibility != Visibility.Visible || icon.Opacity <= 0 || icon.Tint is not SolidColorBrush activeBrush || activeBrush.Opacity <= 0)
        {
            return false;
        }
        if (icon.TryFindResource(resourceKey) is not SolidColorBrush expectedBrush
        )
        {
            return false;
        }
        return activeBrush.Color == expectedBrush.Color;
    }

    /// <summary>
    /// Returns 0 without rendering when the icon is hidden, transparent or has no laid-out size.
    /// This is the value the empty-state check gets when the icon is missing.
    /// </summary>
    private static int CountVisibleCartIconPixels(TintedIcon icon)
    {
        if (icon.Visibility != Visibility.Visible
            || icon.Opacity <= 0
            || icon.ActualWidth <= 0
            || icon.ActualHeight <= 0)
        {
            return 0;
        }

        // Render the actual tinted shape, not merely the vector resource.
        var pixelWidth = Math.Max(1, (int)Math.Ceiling(icon.ActualWidth));
        var pixelHeight = Math.Max(1, (int)Math.Ceiling(icon.ActualHeight));
        var bitmap = new RenderTargetBitmap(pixelWidth, pixelHeight, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(icon);
        // Pbgra32 uses 4 bytes per pixel, so the stride is width times 4. The 17 by 16 example
        // needs a stride of 68 and 1088 bytes.
        var pixels = new byte[pixelWidth * pixelHeight * 4];
        bitmap.CopyPixels(pixels, pixelWidth * 4, 0);

        int visibleColoredPixels = 0;
        // Each pixel's alpha is its fourth byte, so the scan starts at offset 3 and steps by 4. A
        // pixel counts when its alpha is at least 24.
        for (int alphaOffset = 3; alphaOffset < pixels.Length; alphaOffset += 4)
        {
            if (pixels[alphaOffset] >= 24)
            {
                ++visibleColoredPixels;
            }
        }
        return visibleColoredPixels;
    }

    /// <summary>
    /// Matches buttons by exact ordinal automation id. SingleOrDefault throws if two buttons share
    /// the id, and the null case throws with the label named in the message.
    /// </summary>
    private static Button CartAction(DependencyObject surface, string automationId, string label)
        => Descendants(surface).OfType<Button>()
               .SingleOrDefault(button => string.Equals(
                   AutomationProperties.GetAutomationId(button),
                   automationId,
                   StringComparison.Ordinal))
           ?? throw new InvalidOperationException(
               $"The Vault cart panel did not expose its real '{label}' action.");

    /// <summary>
    /// Builds a throwaway view model over the same root and cart file, so the count reflects what
    /// was persisted. The using declaration disposes it on return. When a title is given, it also
    /// requires an item with exactly that title.
    /// </summary>
    private static int ReloadedCartCount(string rootPath, string cartStoragePath, string? expectedTitle = null)
    {
        using var reloaded = new LocalAssetLibraryViewModel(rootPath, cartStoragePath: cartStoragePath);
        if (expectedTitle is not null)
        {
            Require(reloaded.CartItems.Any(item => string.Equals(
                        item.Title,
                        expectedTitle,
                        StringComparison.Ordinal)),
                $"The restored cart did not contain '{expectedTitle}'.");
        }
        return reloaded.CartCount;
    }

    /// <summary>
    /// Returns true once some smoke runner claimed the arguments, with exitCode holding that
    /// runner's result. Returns false only when no runner recognises them.
    /// </summary>
    public static bool TryRunFromArgs(string[] args, out int exitCode)
    {
        exitCode = 0;
        // The other smoke runners get the first chance. If one handles the arguments, its exit
        // code is returned unchanged.
        if (TryRunBoardDragAccessFromArgs(args, out exitCode))
        {
            return true;
        }
        if (TryRunPreviewDecodingFromArgs(args, out exitCode))
        {
            return true;
        }
        if (TryRunProductPresentationFromArgs(args, out exitCode))
        {
            return true;
        }
        string[] effectiveArgs = args ?? Array.Empty<string>();
        // Either this harness's switch or the owned-tiles switch selects it, matched
        // case-insensitively at any position.
        int switchIndex = Array.FindIndex(effectiveArgs, arg =>
            string.Equals(arg, CommandLineSwitch, StringComparison.OrdinalIgnoreCase)
            || string.Equals(arg, "--asset-library-owned-tiles-smoke", StringComparison.OrdinalIgnoreCase));
        if (switchIndex < 0)
        {
            return false;
        }

        string outputDirectory = GeneratedArtifactPaths.Diagnostics("asset-library-visual-smoke");
        try
        {
            bool ownedTilesSmoke = string.Equals(effectiveArgs[switchIndex], "--asset-library-owned-tiles-smoke", StringComparison.OrdinalIgnoreCase);
            // The argument right after the switch is required and must not look like another
            // switch. With "--asset-library-owned-tiles-smoke a.png", rootPath becomes the full
            // path of a.png and the default output directory is kept.
            if (switchIndex + 1 >= effectiveArgs.Length || effectiveArgs[switchIndex + 1].StartsWith("--", StringComparison.Ordinal))
            {
                throw new ArgumentException($"Usage: {effectiveArgs[switchIndex]} <asset-root or owned-tiles preview-image> [output-directory]");
            }

            string rootPath = Path.GetFullPath(effectiveArgs[switchIndex + 1]);
            // An optional third argument that is not a switch overrides the output directory.
            if (switchIndex + 2 < effectiveArgs.Length && !effectiveArgs[switchIndex + 2].StartsWith("--", StringComparison.Ordinal))
            {
                outputDirectory = Path.GetFullPath(effectiveArgs[switchIndex + 2]);
            }
            Directory.CreateDirectory(outputDirectory);
            if (ownedTilesSmoke)
            {
                RunOwnedTiles(rootPath, outputDirectory);
            }
            else
            {
                // --cart-only is found anywhere in the arguments and is passed to Run. It has no
                // effect on the owned-tiles path.
                bool cartOnly = effectiveArgs.Any(static arg => string.Equals(arg, "--cart-only", StringComparison.OrdinalIgnoreCase));
                Run(rootPath, outputDirectory, cartOnly);
            }
            Console.WriteLine("ASSET LIBRARY VISUAL SMOKE PASSED: " + outputDirectory);
        }
        catch (Exception ex)
        {
            // Any failure, including usage errors, writes a report into the output directory,
            // prints to stderr and sets exit code 1. The method still returns true because the
            // switch was recognised.
            TryWriteFailureReport(outputDirectory, ex);
            Console.Error.WriteLine($"ASSET LIBRARY VISUAL SMOKE FAILED: {ex}");
            exitCode = 1;
        }
        return true;
    }
}
