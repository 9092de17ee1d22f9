/*
 * Drives the real main window through the compact Emoji context bar as one smoke pass: it selects
 * the given icon item, checks that expanded settings carry no inline catalog, and locates each
 * control by automation id. It then checks the colour, gradient and Mono states, opens the picker
 * popup and measures its anchor tail against the trigger button, and compares its chrome and gap
 * with the Justify popup when those are supplied. Each state change is followed by a dispatcher
 * wait and a layout pass before anything is read. The popup is rendered to the output directory,
 * and its geometry and frame are returned to the caller. The run ends by adding a second icon item
 * to the board and leaving it selected.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Interop;
using InRef.Controls;
using InRef.Windows;
using InRef.Services;
using InRef.ViewModels;
using InRef.Code.Systems.Inspector.Presentation;

namespace InRef.Systems.Diagnostics.Smoke;

/// <summary>
/// Renders context-sensitive board outcomes through the real visual tree.
/// </summary>
public static partial class ContextBarVisualSmokeHarness
{
    /// <summary>
    /// Proves that the compact Emoji action bar exposes its Colour label,
    /// tint, gradient and Mono controls, and that choosing an emoji from its
    /// picker replaces the selected icon while a stale popup cannot change a
    /// different selection.
    /// The compact Emoji picker shares the established Actions-bar
    /// popup, including a visible anchor tail and matching Justify gap.
    /// </summary>
    // This wide choreography keeps the whole emoji contract in one shared-MainWindow pass.
#pragma warning disable S3776, S138
    private static (ActionBarPopupGeometry Geometry, RenderedFrame RenderedPopup) ValidateEmojiPopup(
        MainWindow window,
        FrameworkElement root,
        MainViewModel vm,
        ImageItemViewModel emojiItem,
        EditorPopupChrome? justificationChrome,
        ActionBarPopupGeometry? justificationPopupGeometry,
        string outputDirectory)
    {
        // Selecting the item makes the tool options bar host the Emoji context bar; the dispatcher
        // wait and layout let bindings and templates settle before any control lookup.
        SelectItem(vm, emojiItem);
        WaitForDispatcherIdle(window.Dispatcher);
        Layout(root);

        // Expanded Emoji settings must rely on the shared popup picker rather than an inline catalog.
        ToggleButton? collapsedEmojiExpand =
            FindByAutomationId(window.ToolOptionsBarHost, "ContextBar.Expand") as ToggleButton;
        // A missing expand toggle fails the run at once instead of letting the later lookups
        // report a misleading cause.
        if (collapsedEmojiExpand is null)
        {
            throw new InvalidOperationException("The Emoji context expand control is missing.");
        }

        collapsedEmojiExpand.IsChecked = true;
        WaitForDispatcherIdle(window.Dispatcher);
        Layout(root);
        IconItemDetailsView emojiSettingsView =
            FindVisualDescendants<IconItemDetailsView>(window.ToolOptionsBarHost)
            .Single(view => view.IsVisible);
        // Exactly one visible details view must exist, because Single throws on zero or several;
        // the check also requires that no tab control inside it is visible.
        Require(!emojiSettingsView.ShowCatalogPicker
            && FindVisualDescendants<EditorTabControl>(emojiSettingsView).All(tab => !tab.IsVisible),
            "Expanded Emoji settings retained a second inline catalog instead of the shared popup picker.");
        // Collapsing again restores the compact bar so later visibility and size checks apply to
        // compact controls rather than the expanded view.
        collapsedEmojiExpand.IsChecked = false;
        WaitForDispatcherIdle(window.Dispatcher);
        Layout(root);

        // The glyph toggle opens the picker popup and is the anchor its tail is measured against
        // later, so it is resolved before the popup exists.
        ToggleButton emojiGlyphButton =
            (FindByAutomationId(window.ToolOptionsBarHost, "ContextBar.Emoji.Glyph") as ToggleButton)
            ?? throw new InvalidOperationException(
                "The compact Emoji action bar is missing its picker trigger.");
        // The label is held by reference so its text can be read after the monochrome state is
        // reset below.
        TextBlock? emojiColourLabel =
            FindByAutomationId(window.ToolOptionsBarHost, "ContextBar.Emoji.ColourLabel") as TextBlock;
        if (emojiColourLabel is null)
        {
            throw new InvalidOperationException(
                "The Emoji action bar is missing its Colour label.");
        }

        // Each of the three channel swatches is resolved once and reused for brush, gradient and
        // visibility checks later in the method.
        EditorColorSwatch emojiPrimarySwatch =
            (FindByAutomationId(window.ToolOptionsBarHost, "ContextBar.Emoji.PrimaryColour")
                as EditorColorSwatch)
            ?? throw new InvalidOperationException(
                "The Emoji action bar is missing its primary colour control.");
        EditorColorSwatch emojiSecondarySwatch =
            (FindByAutomationId(window.ToolOptionsBarHost, "ContextBar.Emoji.SecondaryColour")
                as EditorColorSwatch)
            ?? throw new InvalidOperationException(
                "The Emoji action bar is missing its secondary colour control.");
        EditorColorSwatch emojiTertiarySwatch =
            (FindByAutomationId(window.ToolOptionsBarHost, "ContextBar.Emoji.TertiaryColour")
                as EditorColorSwatch)
            ?? throw new InvalidOperationException(
                "The Emoji action bar is missing its tertiary colour control.");
        ToggleButton emojiMonoButton =
            (FindByAutomationId(window.ToolOptionsBarHost, "ContextBar.Emoji.Mono") as ToggleButton)
            ?? throw new InvalidOperationException(
                "The Emoji action bar is missing its Mono control.");
        // The Mono colour panel holds the black and white choices; it is looked up even while
        // hidden, because visibility is only asserted after Mono is switched on.
        StackPanel emojiMonoColourPanel =
            (FindByAutomationId(window.ToolOptionsBarHost, "ContextBar.Emoji.MonoColours")
                as StackPanel)
            ?? throw new InvalidOperationException(
                "The Emoji action bar is missing its black/white Mono controls.");
        // Swatches are filtered by their Tag so any other swatch in the panel is ignored; the two
        // SingleOrDefault calls below throw if a tag appears twice.
        EditorColorSwatch[] emojiMonochromeSwatches =
            FindVisualDescendants<EditorColorSwatch>(emojiMonoColourPanel)
            .Where(swatch => swatch.Tag is "Black" or "White")
            .ToArray();
        // SingleOrDefault returns null when no swatch has the tag, which the null-coalescing throw
        // turns into a named failure.
        EditorColorSwatch emojiBlackSwatch =
            emojiMonochromeSwatches.SingleOrDefault(
                swatch => Equals(swatch.Tag, "Black"))
            ?? throw new InvalidOperationException(
                "The Emoji Mono control is missing its black swatch.");
        EditorColorSwatch emojiWhiteSwatch =
            emojiMonochromeSwatches.SingleOrDefault(
                swatch => Equals(swatch.Tag, "White"))
            ?? throw new InvalidOperationException(
                "The Emoji Mono control is missing its white swatch.");

        // Mono is forced off first so the three tint swatches are the visible ones, whatever state
        // the item started in.
        emojiItem.IconIsMonochrome = false;
        WaitForDispatcherIdle(window.Dispatcher);
        Layout(root);
        // A control counts as shown only when it is visible and laid out wider and taller than one
        // pixel, which rules out collapsed or zero-sized elements that still report IsVisible.
        Require(string.Equals(emojiColourLabel.Text, "Colour", StringComparison.Ordinal)
            && emojiPrimarySwatch is { IsVisible: true, ActualWidth: > 1d, ActualHeight: > 1d }
            && emojiSecondarySwatch is { IsVisible: true, ActualWidth: > 1d, ActualHeight: > 1d }
            && emojiTertiarySwatch is { IsVisible: true, ActualWidth: > 1d, ActualHeight: > 1d }
            && emojiMonoButton is { IsVisible: true, ActualWidth: > 1d, ActualHeight: > 1d }
            && BrushesMatch(emojiPrimarySwatch.Background, emojiItem.IconPrimaryColorBrush)
            && BrushesMatch(emojiSecondarySwatch.Background, emojiItem.IconSecondaryColorBrush)
            && BrushesMatch(emojiTertiarySwatch.Background, emojiItem.IconTertiaryColorBrush)
            && string.Equals(
                AutomationProperties.GetName(emojiBlackSwatch),
                "Use black icon colour",
                StringComparison.Ordinal)
            && string.Equals(
                AutomationProperties.GetName(emojiWhiteSwatch),
                "Use white icon colour",
                StringComparison.Ordinal),
            "The Emoji action bar did not expose its Colour label, " +
            "three bound tint controls, and accessible Mono choices.");

        // Emoji channel gradients are bounded and made opaque, and render in
        // both the action-bar swatches and the icon presenter.
        uint[] primaryGradientProbe =
        [
            0x00112233, 0x10445566, 0x20778899, 0x30AABBCC,
            0x40DDEEFF, 0x50FF8844, 0x6066CC88, 0x704488FF,
            0x80224466, 0x90FFFFFF
        ];
        // The primary probe holds ten stops with varied alpha bytes, while these two hold three
        // and two stops.
        uint[] secondaryGradientProbe = [0x00123456, 0x80765432, 0x00ABCDEF];
        uint[] tertiaryGradientProbe = [0x0000C853, 0x00009688];
        emojiItem.SetIconPrimaryGradient(primaryGradientProbe);
        emojiItem.SetIconSecondaryGradient(secondaryGradientProbe);
        emojiItem.SetIconTertiaryGradient(tertiaryGradientProbe);
        WaitForDispatcherIdle(window.Dispatcher);
        Layout(root);

        // The presenter inside the glyph button is the rendered icon, so comparing its gradients
        // with the item shows the bound values reach the drawing, not just the view model.
        IconVectorPresenter emojiVectorPresenter =
            FindVisualDescendants<IconVectorPresenter>(emojiGlyphButton).Single();
        // Worked case: ten primary stops are expected to come back as eight opaque ones, and the
        // primary swatch brush must then have eight stops. The secondary and tertiary channels
        // expect three and two, matching their probe lengths.
        Require(emojiItem.IconPrimaryGradientArgb.Count == 8
            && emojiItem.IconPrimaryGradientArgb.All(
                argb => (argb >> 24) == 255)
            && emojiItem.IconSecondaryGradientArgb.Count
                == secondaryGradientProbe.Length
            && emojiItem.IconTertiaryGradientArgb.Count
                == tertiaryGradientProbe.Length
            && emojiPrimarySwatch.Background is LinearGradientBrush { GradientStops.Count: 8 }
            && emojiSecondarySwatch.Background is LinearGradientBrush { GradientStops.Count: 3 }
            && emojiTertiarySwatch.Background is LinearGradientBrush { GradientStops.Count: 2 }
            && emojiVectorPresenter.PrimaryGradientArgb is { } presenterPrimaryGradient
            && presenterPrimaryGradient.SequenceEqual(emojiItem.IconPrimaryGradientArgb)
            && emojiVectorPresenter.SecondaryGradientArgb is { } presenterSecondaryGradient
            && presenterSecondaryGradient.SequenceEqual(emojiItem.IconSecondaryGradientArgb)
            && emojiVectorPresenter.TertiaryGradientArgb is { } presenterTertiaryGradient
            && presenterTertiaryGradient.SequenceEqual(emojiItem.IconTertiaryGradientArgb),
            "Emoji channel gradients were not bounded, made opaque, " +
            "or rendered by the action-bar swatches and icon presenter.");

        // Assigning the current solid colour back to itself goes through the solid-colour setter;
        // the following check expects that to clear the tertiary gradient and yield a
        // SolidColorBrush.
        emojiItem.IconTertiaryColorArgb = emojiItem.IconTertiaryColorArgb;
        Require(!emojiItem.HasIconTertiaryGradient
            && emojiItem.IconTertiaryColorBrush is SolidColorBrush,
            "Choosing a solid Emoji channel colour did not clear its gradient.");
        // The tertiary gradient is applied again so all three channels enter the Mono and picker
        // steps with gradients, which the catalog reset later must clear.
        emojiItem.SetIconTertiaryGradient(tertiaryGradientProbe);

        // SetCurrentValue changes the toggle as a user click would, without replacing any binding
        // on IsChecked, so the item's monochrome flag must follow through that binding.
        emojiMonoButton.SetCurrentValue(ToggleButton.IsCheckedProperty, true);
        WaitForDispatcherIdle(window.Dispatcher);
        Layout(root);
        Require(emojiItem.IconIsMonochrome
            && emojiMonoColourPanel is { IsVisible: true, ActualWidth: > 1d, ActualHeight: > 1d }
            && emojiBlackSwatch is { IsVisible: true, ActualWidth: > 1d, ActualHeight: > 1d }
            && emojiWhiteSwatch is { IsVisible: true, ActualWidth: > 1d, ActualHeight: > 1d }
            && emojiPrimarySwatch is { IsVisible: false }
            && emojiSecondarySwatch is { IsVisible: false }
            && emojiTertiarySwatch is { IsVisible: false },
            "Toggling Mono did not swap the three colour controls " +
            "for visible black and white choices.");

        // The white swatch is clicked through the UI path rather than by setting the item, so the
        // click handler's effect on the item is what gets checked.
        RaiseEmojiSwatchClick(emojiWhiteSwatch);
        WaitForDispatcherIdle(window.Dispatcher);
        Layout(root);
        // White ink is expected as uint.MaxValue, fully opaque white, with the IconMonoIsWhite
        // flag and the swatch's selected state agreeing with it.
        Require(emojiItem.IconIsMonochrome
            && emojiItem.IconMonoColorArgb == uint.MaxValue
            && emojiItem.IconMonoIsWhite
            && emojiWhiteSwatch.IsSwatchSelected,
            "Choosing the white Mono swatch through the UI did not persist white monochrome ink.");

        // Clicking black afterwards checks that the choice switches back instead of sticking to
        // the first click.
        RaiseEmojiSwatchClick(emojiBlackSwatch);
        WaitForDispatcherIdle(window.Dispatcher);
        Layout(root);
        Require(emojiItem.IconIsMonochrome
            && emojiItem.IconMonoColorArgb == 0xFF000000u
            && emojiItem.IconMonoIsBlack
            && emojiBlackSwatch.IsSwatchSelected,
            "Choosing the black Mono swatch through the UI did not persist black monochrome ink.");

        // Checking the glyph toggle opens the picker popup; it is found only after layout because
        // the popup surface is resolved through the bar's visual tree.
        emojiGlyphButton.SetCurrentValue(ToggleButton.IsCheckedProperty, true);
        WaitForDispatcherIdle(window.Dispatcher);
        Layout(root);
        EditorPopupSurface emojiPopup =
            (FindByAutomationId(window.ToolOptionsBarHost, "ContextBar.Emoji.Menu")
                as EditorPopupSurface)
            ?? throw new InvalidOperationException(
                "The Emoji action-bar popup is missing.");
        // ApplyTemplate ensures the template parts exist before FindName; without it FindName can
        // return null on a surface whose template has not been applied yet.
        emojiPopup.ApplyTemplate();
        System.Windows.Controls.Primitives.Popup? emojiSystemPopup =
            emojiPopup.Template.FindName(
                "PART_Popup",
                emojiPopup) as System.Windows.Controls.Primitives.Popup;
        EditorPopupChrome emojiPopupChrome =
            emojiPopup.Template.FindName(
                "PopupChrome",
                emojiPopup) as EditorPopupChrome
            ?? throw new InvalidOperationException(
                "The Emoji popup is missing the shared action-bar chrome.");
        // The popup child is the element actually shown on screen, used both to search for the
        // picker and to render the output frame.
        FrameworkElement emojiPopupSurface =
            emojiSystemPopup?.Child as FrameworkElement
            ?? throw new InvalidOperationException(
                "The Emoji popup did not expose its rendered surface.");
        // The tail sits on the side facing the button: a popup resolved below the button uses its
        // top tail, and one resolved above uses its bottom tail. Any other resolved placement
        // fails the run.
        var (expectedTailPartName, inactiveTailPartName) =
            emojiPopup.ResolvedPlacement switch
            {
                System.Windows.Controls.Primitives.PlacementMode.Bottom =>
                    ("TopAnchorTail", "BottomAnchorTail"),
                System.Windows.Controls.Primitives.PlacementMode.Top =>
                    ("BottomAnchorTail", "TopAnchorTail"),
                _ => throw new InvalidOperationException(
                    "The Emoji popup resolved unsupported tail placement " +
                    $"{emojiPopup.ResolvedPlacement}.")
            };
        // Both tail parts are fetched so the check can require the active one visible and the
        // inactive one hidden, not merely present.
        FrameworkElement emojiTailPart =
            emojiPopupChrome.Template.FindName(
                expectedTailPartName,
                emojiPopupChrome) as FrameworkElement
            ?? throw new InvalidOperationException(
                "The Emoji popup is missing its placement-aware " +
                $"{expectedTailPartName} part.");
        FrameworkElement inactiveTailPart =
            emojiPopupChrome.Template.FindName(
                inactiveTailPartName,
                emojiPopupChrome) as FrameworkElement
            ?? throw new InvalidOperationException(
                "The Emoji popup is missing its inactive " +
                $"{inactiveTailPartName} part.");
        // The tail's tip lies on the edge nearest the button: the bottom-centre for a popup placed
        // above, the top-centre for one placed below, converted to screen coordinates.
        Point emojiTailCenterScreen = emojiPopup.ResolvedPlacement
            == System.Windows.Controls.Primitives.PlacementMode.Top
                ? emojiTailPart.PointToScreen(new Point(
                    emojiTailPart.ActualWidth / 2d,
                    emojiTailPart.ActualHeight))
                : emojiTailPart.PointToScreen(new Point(
                    emojiTailPart.ActualWidth / 2d,
                    0d));
        // The button centre in screen coordinates is the reference point; only the horizontal
        // offset between the two points is used.
        Point emojiButtonCenterScreen = emojiGlyphButton.PointToScreen(new Point(
            emojiGlyphButton.ActualWidth / 2d,
            emojiGlyphButton.ActualHeight / 2d));
        // Example: a tail tip at screen X 640.8 over a button centred at 640.0 gives a delta of
        // 0.8, inside the 1.5 pixel tolerance checked below.
        double emojiTailCenterDeltaPx = emojiTailCenterScreen.X - emojiButtonCenterScreen.X;
        // The requested placement must be Top and centred, while the resolved placement may be
        // either Top or Bottom, so the check still holds when the popup flips below the button.
        bool emojiTailCentred = emojiPopup.IsOpen
            && emojiPopup.Placement
                == System.Windows.Controls.Primitives.PlacementMode.Top
            && emojiPopup.PlacementHorizontalAlignment == HorizontalAlignment.Center
            && emojiPopup.ShowAnchorTail
            && emojiPopup.ResolvedPlacement is
                System.Windows.Controls.Primitives.PlacementMode.Bottom
                or System.Windows.Controls.Primitives.PlacementMode.Top;
        // AnchorTailOffset must also be finite, so a NaN or infinite offset fails even when the
        // measured positions happen to line up.
        Require(emojiTailCentred
            && emojiTailPart is { IsVisible: true, ActualWidth: > 1d, ActualHeight: > 1d }
            && !inactiveTailPart.IsVisible
            && double.IsFinite(emojiPopup.AnchorTailOffset)
            && Math.Abs(emojiTailCenterDeltaPx) <= 1.5,
            "The Emoji picker did not open through the shared centred popup " +
            "surface with a visible placement-aware anchor tail.");

        // The picker is searched inside the popup surface, so a picker found elsewhere in the
        // window cannot satisfy this check.
        IconPickerView emojiPicker = FindVisualDescendants<IconPickerView>(emojiPopupSurface)
            .Single(view => view.IsVisible);
        FrameworkElement? emojiSearch =
            FindByAutomationId(emojiPopupSurface, "IconPicker.Search") as FrameworkElement;
        FrameworkElement? emojiGrid =
            FindByAutomationId(emojiPopupSurface, "IconPicker.Grid") as FrameworkElement;
        // The picker's content Border is the chrome it would draw on its own; in embedded mode all
        // four of its border thicknesses must be zero so the popup chrome is not doubled.
        Border? emojiDuplicateChrome = emojiPicker.Content as Border;
        Require(!emojiPicker.UseStandaloneChrome
            && emojiPicker.ActualWidth > 1d
            && emojiPicker.ActualHeight > 1d
            && emojiSearch is { IsVisible: true, ActualWidth: > 1d, ActualHeight: > 1d }
            && emojiGrid is { IsVisible: true, ActualWidth: > 1d, ActualHeight: > 1d }
            && emojiDuplicateChrome is not null
            && emojiDuplicateChrome.BorderThickness.Left == 0
            && emojiDuplicateChrome.BorderThickness.Top == 0
            && emojiDuplicateChrome.BorderThickness.Right == 0
            && emojiDuplicateChrome.BorderThickness.Bottom == 0,
            "The Emoji popup did not expose the real searchable picker " +
            "in embedded, chrome-less mode.");

        // The shared geometry check measures the popup chrome against the glyph button, and the
        // result is returned to the caller.
        ActionBarPopupGeometry emojiGeometry = ValidateActionBarPopupGeometry(
            emojiPopupChrome,
            emojiGlyphButton,
            "Emoji");
        // The Justify chrome is optional; when a caller passes null, the Emoji popup is validated
        // only on its own.
        if (justificationChrome is not null)
        {
            RequireMatchingActionBarPopupChrome(
                emojiPopupChrome,
                justificationChrome,
                "Emoji");
        }

        if (justificationPopupGeometry is not null)
        {
            ActionBarPopupGeometry expectedGeometry = justificationPopupGeometry;
            // Gaps within 1.5 pixels count as matching, so rounding from layout or DPI scaling
            // does not fail the comparison.
            Require(Math.Abs(emojiGeometry.GapPx - expectedGeometry.GapPx) <= 1.5,
                $"Emoji and Justify action-bar gaps diverged " +
                $"(emoji={emojiGeometry.GapPx:0.##}, justify={expectedGeometry.GapPx:0.##}).");
        }

        // Rendering happens while the popup is still open, because the choice below closes it.
        RenderedFrame renderedEmojiPopup =
            RenderDetachedFrame(emojiPopupSurface, outputDirectory, "emoji-menu");

        // The board count is captured so the choice can be shown to replace the selected item
        // rather than add a new one.
        int emojiBoardCountBefore = vm.Board.Items.Count;
        EmojiCatalog.IconEntry emojiWithoutExistingPrefix = EmojiCatalog.AllIcons.First(entry =>
            !string.Equals(entry.Id, emojiItem.IconCatalogId, StringComparison.OrdinalIgnoreCase)
            && entry.Glyph.Length > 2);
        // The expected name is the entry name with the suffix _001, so this name must be free on
        // every other board item, as the following check requires.
        string expectedEmojiName = $"{emojiWithoutExistingPrefix.Name}_001";
        Require(vm.Board.Items.All(item =>
            item == emojiItem
            || !string.Equals(item.Name, expectedEmojiName, StringComparison.OrdinalIgnoreCase)),
            "The Emoji naming probe must start with its first numbered catalog name available.");
        // The catalog default palette is what the choice is expected to restore, so it is read
        // before the custom tint is set.
        IconTintPalette emojiDefaultPalette =
            IconVectorArtwork.GetDefaultPalette(emojiWithoutExistingPrefix);
        // Each custom value is picked to differ from the default: if the default primary is
        // 0xFF123456 the item gets 0xFF654321, otherwise 0xFF123456, and the next two channels
        // follow the same pattern.
        emojiItem.IconPrimaryColorArgb =
            emojiDefaultPalette.PrimaryArgb == 0xFF123456u ? 0xFF654321u : 0xFF123456u;
        emojiItem.IconSecondaryColorArgb =
            emojiDefaultPalette.SecondaryArgb == 0xFF654321u ? 0xFF123456u : 0xFF654321u;
        emojiItem.IconTertiaryColorArgb =
            emojiDefaultPalette.TertiaryArgb == 0xFFABCDEFu ? 0xFFFEDCBAu : 0xFFABCDEFu;
        // If the default mono colour is white (uint.MaxValue) the item gets black, and otherwise
        // it gets 0xFFFFFFFF, which is the same white value.
        emojiItem.IconMonoColorArgb =
            emojiDefaultPalette.MonoArgb == uint.MaxValue ? 0xFF000000u : 0xFFFFFFFFu;
        // Inverting the default monochrome flag ensures the reset also has to flip this flag back.
        emojiItem.IconIsMonochrome = !emojiDefaultPalette.IsMonochrome;
        // This guard proves the palette really differs before the choice, so a reset cannot pass
        // by chance.
        Require(emojiItem.IconTintPalette != emojiDefaultPalette,
            "The Emoji default-tint reset probe did not establish a distinct custom palette.");
        // TryChooseIconById goes through the picker's own selection path and returns false if it
        // cannot choose the id.
        Require(emojiPicker.TryChooseIconById(emojiWithoutExistingPrefix.Id),
            "The shared Emoji picker could not choose a visible multi-codepoint catalog entry.");
        WaitForDispatcherIdle(window.Dispatcher);
        // After one choice, the selected item must keep its board position and count but take the
        // new glyph, catalog id and numbered name. It must also revert to the default tint with
        // every gradient cleared and record the id as the most recent, and the popup must be
        // closed.
        Require(vm.Board.Items.Count == emojiBoardCountBefore
            && ReferenceEquals(vm.Board.SelectedItem, emojiItem)
            && string.Equals(emojiItem.TextContent, emojiWithoutExistingPrefix.Glyph, StringComparison.Ordinal)
            && string.Equals(emojiItem.IconCatalogId, emojiWithoutExistingPrefix.Id, StringComparison.OrdinalIgnoreCase)
            && string.Equals(emojiItem.Name, expectedEmojiName, StringComparison.Ordinal)
            && vm.Board.Items.Count(item => string.Equals(
                item.Name,
                emojiItem.Name,
                StringComparison.OrdinalIgnoreCase)) == 1
            && emojiItem.TextAlignment == TextAlignment.Center
            && emojiItem.IconPrimaryColorArgb == emojiDefaultPalette.PrimaryArgb
            && emojiItem.IconSecondaryColorArgb == emojiDefaultPalette.SecondaryArgb
            && emojiItem.IconTertiaryColorArgb == emojiDefaultPalette.TertiaryArgb
            && !emojiItem.HasIconPrimaryGradient
            && !emojiItem.HasIconSecondaryGradient
            && !emojiItem.HasIconTertiaryGradient
            && emojiItem.IconIsMonochrome == emojiDefaultPalette.IsMonochrome
            && emojiItem.IconMonoColorArgb == emojiDefaultPalette.MonoArgb
            && UserPreferencesService.Current.RecentIconCatalogIds.FirstOrDefault()
                == emojiWithoutExistingPrefix.Id
            && !emojiPopup.IsOpen
            && emojiGlyphButton.IsChecked != true,
            "Choosing an Emoji did not replace the selected icon, preserve catalog identity, " +
            "reset catalog tint, remember frequency, and close the popup " +
            $"(count={vm.Board.Items.Count}/{emojiBoardCountBefore}, " +
            $"selected={ReferenceEquals(vm.Board.SelectedItem, emojiItem)}, " +
            $"glyph={emojiItem.TextContent}/{emojiWithoutExistingPrefix.Glyph}, " +
            $"catalog={emojiItem.IconCatalogId}/{emojiWithoutExistingPrefix.Id}, " +
            $"name={emojiItem.Name}/{expectedEmojiName}, alignment={emojiItem.TextAlignment}, " +
            $"tint={emojiItem.IconPrimaryColorArgb:X8}/{emojiItem.IconSecondaryColorArgb:X8}/" +
            $"{emojiItem.IconTertiaryColorArgb:X8} " +
            $"expected={emojiDefaultPalette.PrimaryArgb:X8}/{emojiDefaultPalette.SecondaryArgb:X8}/" +
            $"{emojiDefaultPalette.TertiaryArgb:X8}, " +
            $"mono={emojiItem.IconIsMonochrome}:{emojiItem.IconMonoColorArgb:X8} " +
            $"expected={emojiDefaultPalette.IsMonochrome}:{emojiDefaultPalette.MonoArgb:X8}, " +
            $"recent={UserPreferencesService.Current.RecentIconCatalogIds.FirstOrDefault()}, " +
            $"open={emojiPopup.IsOpen}, checked={emojiGlyphButton.IsChecked}).");

        // A late popup-level selection must cancel by selection identity, not
        // attach the emoji to whichever Emoji becomes selected afterwards.
        string emojiGlyphBeforeRetry = emojiItem.TextContent;
        // The first item's glyph, id and name are recorded so the stale choice below can be shown
        // to leave it unchanged.
        string stableEmojiCatalogId = emojiItem.IconCatalogId;
        string emojiNameBeforeRetry = emojiItem.Name;
        // The second item uses a catalog entry other than the first item's, so the two cannot be
        // told apart only by identical content.
        EmojiCatalog.IconEntry secondEmojiEntry = EmojiCatalog.AllIcons.First(entry =>
            !string.Equals(entry.Id, stableEmojiCatalogId, StringComparison.OrdinalIgnoreCase));
        // The helper builds an icon item, and its initializer sets the glyph, catalog id and a
        // text size of 48.
        ImageItemViewModel secondEmojiItem = Item(
            ImageItemViewModel.BoardObjectKind.Icon,
            "Custom comparison emoji",
            item =>
            {
                item.TextContent = secondEmojiEntry.Glyph;
                item.IconCatalogId = secondEmojiEntry.Id;
                item.TextSize = 48;
            });
        // The item is added before the count is captured, so the expected count after the stale
        // choice includes it.
        vm.Board.Add(secondEmojiItem, false, true);
        int emojiBoardCountBeforeRetry = vm.Board.Items.Count;
        // The popup is opened while the first item is still selected; this is the selection it was
        // opened for.
        emojiGlyphButton.SetCurrentValue(ToggleButton.IsCheckedProperty, true);
        WaitForDispatcherIdle(window.Dispatcher);
        Require(emojiPopup.IsOpen,
            "The Emoji popup could not reopen after a completed selection.");
        // Selection moves to the second item while the popup is open, which makes any choice made
        // in it stale.
        SelectItem(vm, secondEmojiItem);
        WaitForDispatcherIdle(window.Dispatcher);
        Layout(root);
        // The alternate entry differs from both items' catalog ids, so a wrongly applied choice
        // would show as a changed glyph or id on either item.
        EmojiCatalog.IconEntry alternateEmojiEntry = EmojiCatalog.AllIcons.First(entry =>
            !string.Equals(entry.Id, stableEmojiCatalogId, StringComparison.OrdinalIgnoreCase)
            && !string.Equals(
                entry.Id,
                secondEmojiItem.IconCatalogId,
                StringComparison.OrdinalIgnoreCase));
        // The second item's glyph, id and name are captured only after selecting it, since
        // selection could assign or rename them.
        string secondEmojiGlyphBefore = secondEmojiItem.TextContent;
        string secondEmojiIdBefore = secondEmojiItem.IconCatalogId;
        string secondEmojiNameBefore = secondEmojiItem.Name;
        // Dispatching must still succeed; the point is that the dispatched choice then has no
        // effect on either item.
        Require(emojiPicker.TryChooseIconById(alternateEmojiEntry.Id),
            "The stale-selection Emoji safety probe could not dispatch a catalog choice.");
        WaitForDispatcherIdle(window.Dispatcher);
        // Neither item may change and the board count must stay the same, while the popup closes
        // and selection stays on the second item.
        Require(vm.Board.Items.Count == emojiBoardCountBeforeRetry
            && ReferenceEquals(vm.Board.SelectedItem, secondEmojiItem)
            && string.Equals(emojiItem.TextContent, emojiGlyphBeforeRetry, StringComparison.Ordinal)
            && string.Equals(emojiItem.IconCatalogId, stableEmojiCatalogId, StringComparison.OrdinalIgnoreCase)
            && string.Equals(emojiItem.Name, emojiNameBeforeRetry, StringComparison.Ordinal)
            && string.Equals(secondEmojiItem.TextContent, secondEmojiGlyphBefore, StringComparison.Ordinal)
            && string.Equals(secondEmojiItem.IconCatalogId, secondEmojiIdBefore, StringComparison.OrdinalIgnoreCase)
            && string.Equals(secondEmojiItem.Name, secondEmojiNameBefore, StringComparison.Ordinal)
            && !emojiPopup.IsOpen,
            "A stale Emoji popup changed or created an icon after selection moved to a different Emoji.");

        // The geometry lets a caller compare other action-bar popups against the Emoji one, and
        // the frame records the rendered popup.
        return (emojiGeometry, renderedEmojiPopup);
    }
}
#pragma warning restore S3776, S138
