/*
 * Handles the colour, font and media controls that act on board items and links, mostly from the
 * selection options bar. Most colour handlers resolve a target item (bar context, then the
 * sender's data context where used, then the board selection), gather the matching selected items,
 * record their current colours with CaptureColors, preview live through a closure passed to the
 * picker, then apply the confirmed colour. The multi-target handlers put the recorded colours back
 * when the pick returns nothing. The font combo box handlers run in sequence: gaining focus
 * records a baseline and a restore action, typing applies or restores live, and losing focus
 * commits and clears both entries. Video, audio, model and pen handlers resolve their item or read
 * a Tag value and hand off to the view model.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using InRef.Controls;
using InRef.Models.AssetLibrary;
using InRef.Services;
using InRef.ViewModels;

namespace InRef;

/// <summary>Top-level window: hosts the <see cref="Controls.BoardCanvas"/>.</summary>
public partial class MainWindow : Window
{
    // Restores the font family, path and asset id an item held when its font edit began.
    private readonly Dictionary<ComboBox, Action> _textFontEditRestores = new();
    /// <summary>Opens the colour picker while status bar refreshes are suppressed.</summary>
    private Color? PickColorWithSuppressedStatusBar(Color initial,
        bool allowAlpha,
        string title,
        Action<Color>? previewChanged = null,
        FrameworkElement? placementTarget = null,
        Action<System.Collections.Generic.IReadOnlyList<uint>>? gradientPicked = null,
        System.Collections.Generic.IReadOnlyList<uint>? initialGradientArgb = null,
        ColorPickerBooleanOption? popupOption = null)
    {
        // The using scope keeps status bar refreshes suppressed for the whole modal pick,
        // including every preview write, and ends it once PickColor has returned its result.
        using (_vm.SuppressStatusBarRefresh())
            return ColorPickerService.PickColor(this, initial, allowAlpha, title, _vm.Board, previewChanged, placementTarget, gradientPicked, initialGradientArgb, popupOption);
    }

    /// <summary>
    /// Adapts a single uint ARGB setter into the Color callback the picker invokes on each preview
    /// change.
    /// </summary>
    private static Action<Color> CreateColorPreview(Action<uint> applyArgb)
        => color => applyArgb(ColorToArgb(color));

    /// <summary>
    /// Records each target's colour before a picker opens; the returned action gives every target
    /// its own colour back when the pick is cancelled.
    /// </summary>
    private static Action CaptureColors<T>(IReadOnlyList<T> targets, Func<T, uint> read, Action<T, uint> write)
    {
        // Originals are read eagerly, in target order, so the restore closure can pair them back
        // by index; later preview writes cannot alter these captured values.
        var originals = targets.Select(read).ToList();
        return () =>
        {
            // Pairs targets[i] with originals[i], so the list passed in must keep the same items
            // and order until the restore runs.
            for (var i = 0; i < targets.Count; i++)
                write(targets[i], originals[i]);
        };
    }

    private static Action<Color> CreateColorPreview(IEnumerable<ImageItemViewModel> items, Action<ImageItemViewModel, uint> applyArgb)
    {
        // Materialized once, so every preview callback writes to the same items that were chosen
        // when the picker opened.
        var targets = items.ToList();
        return color =>
        {
            // Converted once per callback, and that same ARGB value is written to every target.
            var argb = ColorToArgb(color);
            foreach (var item in targets)
                applyArgb(item, argb);
        };
    }

    private static Action<Color> CreateLinkColorPreview(IEnumerable<BoardLinkViewModel> links)
    {
        // Same snapshot approach as the item preview, but it writes ColorArgb on links.
        var targets = links.ToList();
        return color =>
        {
            var argb = ColorToArgb(color);
            foreach (var link in targets)
                link.ColorArgb = argb;
        };
    }

    private void OnPickTextColorPreview(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        // The sender is reused as the picker's placement target.
        var etc = sender as FrameworkElement;
        var barItem = etc?.DataContext as SelectionOptionsBarContext;
        // The bar context's item takes priority; the board's selected item is only the fallback.
        var it = barItem?.Item ?? _vm.Board.SelectedItem;
        // Only text and shape items carry a text colour this handler edits.
        if (it is null || (it.Kind != ImageItemViewModel.BoardObjectKind.Text && it.Kind != ImageItemViewModel.BoardObjectKind.Shape))
            return;
        var initial = ArgbToColor(it.TextColorArgb);
        // Alpha is not offered for text colour; the preview writes TextColorArgb directly on the
        // item.
        var picked = PickColorWithSuppressedStatusBar(initial, false, "Pick Text Color", CreateColorPreview(argb => it.TextColorArgb = argb), etc);
        // A null result means no colour was confirmed, so only a confirmed pick is written here.
        if (picked is { } color)
            it.TextColorArgb = ColorToArgb(color);
    }

    private void OnEditSelectedTextOnBoardClick(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        // The button's own data context item wins over the board selection.
        var it = (sender as FrameworkElement)?.DataContext as ImageItemViewModel ?? _vm.Board.SelectedItem;
        if (it?.Kind is not (ImageItemViewModel.BoardObjectKind.Text or ImageItemViewModel.BoardObjectKind.Shape))
            return;
        // Starts inline editing of the item's content rather than its name.
        Board.BeginContextInlineEdit(it, editName: false);
    }

    private void OnCopyCodeBlockClick(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        var it = (sender as FrameworkElement)?.DataContext as ImageItemViewModel ?? _vm.Board.SelectedItem;
        // The resolved item, possibly null, is passed straight to the view model.
        _vm.CopyCodeBlockText(it);
    }

    private void OnOpenFontLibraryClick(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        OpenLocalAssetLibrary(LocalAssetLibraryContentKind.Font);
    }

    private void OnInstalledTextFontSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Selection changes raised while the drop-down is closed and nothing inside the box has
        // keyboard focus are ignored, so only user interaction rewrites the item's font.
        if (sender is not ComboBox comboBox || comboBox.SelectedItem is not string family || comboBox.DataContext is not ImageItemViewModel item
            || item.Kind is not (ImageItemViewModel.BoardObjectKind.Text or ImageItemViewModel.BoardObjectKind.Shape)
            || (!comboBox.IsDropDownOpen && !comboBox.IsKeyboardFocusWithin))
            return;

        // Choosing an installed family clears the source path and asset id, so the item no longer
        // points at a library font file.
        item.TextFontFamilyName = family;
        item.TextFontSourcePath = null;
        item.TextFontAssetId = null;
    }

    private void OnInstalledTextFontInputGotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        // Records state only when the combo box has no baseline yet; repeat focus events before
        // LostKeyboardFocus removes the entry keep the first recorded state.
        if (sender is ComboBox comboBox && comboBox.DataContext is ImageItemViewModel item
            && item.Kind is ImageItemViewModel.BoardObjectKind.Text or ImageItemViewModel.BoardObjectKind.Shape
            && !_textFontEditBaselines.ContainsKey(comboBox))
        {
            // The baseline is normalized the same way as typed text, so later comparisons match
            // like with like.
            _textFontEditBaselines[comboBox] = FontFamilyCatalog.NormalizeFamilyName(item.TextFontFamilyName);
            // The raw values are kept for the restore action, so cancelling by retyping brings
            // back the exact path and asset id, not only the family.
            var startFamily = item.TextFontFamilyName;
            var startPath = item.TextFontSourcePath;
            var startAssetId = item.TextFontAssetId;
            _textFontEditRestores[comboBox] = () =>
            {
                item.TextFontFamilyName = startFamily;
                item.TextFontSourcePath = startPath;
                item.TextFontAssetId = startAssetId;
            };
        }
    }

    private void OnInstalledTextFontInputTextChanged(object sender, TextChangedEventArgs e)
    {
        // Runs only while focus is inside the box and a baseline exists, which means
        // GotKeyboardFocus has already run for this edit.
        if (sender is not ComboBox comboBox || !comboBox.IsKeyboardFocusWithin
            || comboBox.DataContext is not ImageItemViewModel item
            || item.Kind is not (ImageItemViewModel.BoardObjectKind.Text or ImageItemViewModel.BoardObjectKind.Shape)
            || !_textFontEditBaselines.TryGetValue(comboBox, out var baseline))
            return;

        // Reads the text of the TextBox that raised the event, falling back to the combo box's own
        // Text.
        var family = FontFamilyCatalog.NormalizeFamilyName((e.OriginalSource as TextBox)?.Text ?? comboBox.Text);
        // Typing that normalizes back to the starting family, ignoring case, restores the item's
        // starting family, path and asset id.
        if (string.Equals(family, baseline, StringComparison.CurrentCultureIgnoreCase))
        {
            if (_textFontEditRestores.TryGetValue(comboBox, out var restore))
                restore();
            return;
        }

        // Any other typed name is applied live and drops the path and asset id; for example, with
        // baseline Arial, typing Arial Black sets that family, and editing back to arial restores
        // the start state.
        item.TextFontFamilyName = family;
        item.TextFontSourcePath = null;
        item.TextFontAssetId = null;
    }

    private void OnInstalledTextFontInputLostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        // Returns while focus is still somewhere inside the combo box, so the commit runs only
        // when focus leaves the whole control.
        if (sender is not ComboBox comboBox || comboBox.IsKeyboardFocusWithin
            || comboBox.DataContext is not ImageItemViewModel item
            || item.Kind is not (ImageItemViewModel.BoardObjectKind.Text or ImageItemViewModel.BoardObjectKind.Shape))
        {
            return;
        }

        // Uses the combo box Text as the final value, normalized like the baseline.
        var family = FontFamilyCatalog.NormalizeFamilyName(comboBox.Text);
        // The restore action is dropped first and unconditionally, so both maps are cleared
        // together once focus leaves.
        _textFontEditRestores.Remove(comboBox);
        // Remove both takes the baseline and clears it; without a baseline nothing is committed,
        // and a final name equal to the baseline leaves the item as the text handler left it.
        if (!_textFontEditBaselines.Remove(comboBox, out var baseline) || string.Equals(family, baseline, StringComparison.CurrentCultureIgnoreCase))
            return;

        // A changed family is committed with the path and asset id cleared, matching the live
        // typing path.
        item.TextFontFamilyName = family;
        item.TextFontSourcePath = null;
        item.TextFontAssetId = null;
    }

    private void OnPickTextBoxFillPreview(object sender, MouseButtonEventArgs e)
    {
        e.Handled = true;
        var it = _vm.Board.SelectedItem;
        // Box fill applies only to text items; shapes are not accepted here.
        if (it is not { Kind: ImageItemViewModel.BoardObjectKind.Text })
            return;
        // Only a Tag of exactly "Secondary" (ordinal, case-sensitive) edits the secondary fill;
        // any other tag edits the primary fill.
        var secondary = string.Equals((sender as FrameworkElement)?.Tag as string, "Secondary", StringComparison.Ordinal);
        var initial = ArgbToColor(secondary ? it.TextBoxFillSecondaryArgb : it.TextBoxFillArgb);
        // Alpha is allowed for box fills; the preview closure uses the same primary-or-secondary
        // choice as the final write.
        var picked = PickColorWithSuppressedStatusBar(initial, true, "Pick Box Fill", CreateColorPreview(argb =>
        {
            if (secondary)
                it.TextBoxFillSecondaryArgb = argb;
            else
                it.TextBoxFillArgb = argb;
        }));
        // Only a confirmed pick is written, again to the same primary or secondary property.
        if (picked is { } color)
        {
            var argb = ColorToArgb(color);
            if (secondary)
                it.TextBoxFillSecondaryArgb = argb;
            else
                it.TextBoxFillArgb = argb;
        }
    }

    private void OnPickTextBoxBorderPreview(object sender, MouseButtonEventArgs e)
    {
        e.Handled = true;
        var it = _vm.Board.SelectedItem;
        if (it is not { Kind: ImageItemViewModel.BoardObjectKind.Text })
            return;
        // Box border picking mirrors the fill picker with alpha allowed and a single target
        // property.
        var initial = ArgbToColor(it.TextBoxBorderArgb);
        var picked = PickColorWithSuppressedStatusBar(initial, true, "Pick Box Border", CreateColorPreview(argb => it.TextBoxBorderArgb = argb));
        if (picked is { } color)
        {
            it.TextBoxBorderArgb = ColorToArgb(color);
        }
    }

    private void OnPickNoteTintPreview(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        // The bar context is resolved by the view helper rather than read from the sender's
        // DataContext directly.
        var barItem = SelectionOptionsBarView.ResolveContext(sender as FrameworkElement);
        var it = barItem?.Item ?? _vm.Board.SelectedItem;
        if (it is null || it.Kind != ImageItemViewModel.BoardObjectKind.Note)
            return;

        // A placement bar edits only its draft, so targets start empty; otherwise every selected
        // note is a target.
        var targets = barItem?.IsPlacement == true
            ? new System.Collections.Generic.List<ImageItemViewModel>()
            : _vm.Board.Items.Where(item => item.IsSelected && item.Kind == ImageItemViewModel.BoardObjectKind.Note).ToList();
        // With nothing selected, the resolved note alone is recoloured.
        if (targets.Count == 0)
            targets.Add(it);
        // Colours are recorded before the picker opens, so preview writes can be undone when the
        // pick is cancelled.
        var restoreTints = CaptureColors(targets, item => item.TintArgb, (item, argb) => item.TintArgb = argb);

        // Filled only if the picker reports a gradient, after ColorGradientPaint.Normalize has
        // processed it.
        System.Collections.Generic.IReadOnlyList<uint>? pickedGradient = null;
        // The existing gradient is offered as the picker's start only when the note already has
        // one.
        var picked = PickColorWithSuppressedStatusBar(
            ArgbToColor(it.TintArgb),
            true,
            "Pick Note Colour",
            CreateColorPreview(targets, (item, argb) => item.TintArgb = argb),
            sender as FrameworkElement,
            gradient => pickedGradient = ColorGradientPaint.Normalize(gradient),
            it.HasTintGradient ? it.TintGradientArgb : null);
        // A gradient with two or more stops takes precedence over the picked colour; for stops [A,
        // B] each target gets TintArgb A plus the full gradient, and no restore runs.
        if (pickedGradient is { Count: >= 2 })
        {
            foreach (var item in targets)
            {
                item.TintArgb = pickedGradient[0];
                item.SetTintGradient(pickedGradient);
            }
            return;
        }
        // No gradient and no colour counts as a cancel, so every target gets its recorded tint
        // back.
        if (picked is not { } color)
        {
            restoreTints();
            return;
        }

        // A flat pick writes the same ARGB to every target.
        var argb = ColorToArgb(color);
        foreach (var item in targets)
            item.TintArgb = argb;
    }

    private void OnPickContainerTintPreview(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        var barItem = SelectionOptionsBarView.ResolveContext(sender as FrameworkElement);
        // Falls back from the bar context to the sender's data context, then to the board
        // selection.
        var it = barItem?.Item ?? (sender as FrameworkElement)?.DataContext as ImageItemViewModel ?? _vm.Board.SelectedItem;
        if (it is null || it.Kind is not (ImageItemViewModel.BoardObjectKind.Frame or ImageItemViewModel.BoardObjectKind.Group))
            return;

        // The kind is captured so recolouring a frame gathers only selected frames, and a group
        // only selected groups.
        var kind = it.Kind;
        var targets = barItem?.IsPlacement == true
            ? new System.Collections.Generic.List<ImageItemViewModel>()
            : _vm.Board.Items.Where(item => item.IsSelected && item.Kind == kind).ToList();
        if (targets.Count == 0)
            targets.Add(it);
        var restoreTints = CaptureColors(targets, item => item.TintArgb, (item, argb) => item.TintArgb = argb);

        // The picker title follows the kind being recoloured.
        var title = kind == ImageItemViewModel.BoardObjectKind.Group ? "Pick Group Colour" : "Pick Frame Colour";
        System.Collections.Generic.IReadOnlyList<uint>? pickedGradient = null;
        // Only groups get a gradient callback and a starting gradient; for frames both arguments
        // are null.
        var picked = PickColorWithSuppressedStatusBar(
            ArgbToColor(it.TintArgb),
            true,
            title,
            CreateColorPreview(targets, (item, argb) => item.TintArgb = argb),
            sender as FrameworkElement,
            kind == ImageItemViewModel.BoardObjectKind.Group
                ? gradient => pickedGradient = ColorGradientPaint.Normalize(gradient)
                : null,
            kind == ImageItemViewModel.BoardObjectKind.Group && it.HasGroupFillGradient ? it.GroupFillGradientArgb : null);
        // As with notes, a gradient of two or more stops sets each group's flat tint to its first
        // stop and stores the full gradient.
        if (pickedGradient is { Count: >= 2 })
        {
            foreach (var item in targets)
            {
                item.TintArgb = pickedGradient[0];
                item.SetGroupFillGradient(pickedGradient);
            }
            return;
        }
        // A cancelled pick restores the tints recorded before the picker opened.
        if (picked is not { } color)
        {
            restoreTints();
            return;
        }

        // The confirmed flat colour goes to every target of the same kind.
        var argb = ColorToArgb(color);
        foreach (var item in targets)
            item.TintArgb = argb;
    }

    private void OnPickFolderTintPreview(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        // The data context item wins over the selection, and only folders are accepted.
        var it = (sender as FrameworkElement)?.DataContext as ImageItemViewModel ?? _vm.Board.SelectedItem;
        if (it is null || it.Kind != ImageItemViewModel.BoardObjectKind.Folder)
            return;

        // Targets come from GetFolderTintTargets and the picking itself is left to
        // OpenFolderTintPicker.
        var targets = GetFolderTintTargets(it);
        OpenFolderTintPicker(targets);
    }

    private void OnFolderTintSwatchClick(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        var it = (sender as FrameworkElement)?.DataContext as ImageItemViewModel ?? _vm.Board.SelectedItem;
        if (it is null || it.Kind != ImageItemViewModel.BoardObjectKind.Folder)
            return;
        // A sender whose Tag yields no colour leaves every folder unchanged.
        if (!TryGetTagColor(sender, out var color))
            return;

        // A swatch applies its colour at once to the same target set the picker would use, without
        // opening a picker.
        SetFolderTintForItems(GetFolderTintTargets(it), ColorToArgb(color));
    }

    private void OnPenColorSwatchClick(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        // The swatch Tag sets the pen colour for new strokes; a Tag with no colour does nothing.
        if (TryGetTagColor(sender, out var color))
            _vm.PenColorArgb = ColorToArgb(color);
    }

    private void OnStrokeColorSwatchClick(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        var it = _vm.Board.SelectedItem;
        // Only a selected stroke is recoloured by stroke swatches.
        if (it is not { Kind: ImageItemViewModel.BoardObjectKind.Stroke })
            return;
        if (TryGetTagColor(sender, out var color))
            it.StrokeColorArgb = ColorToArgb(color);
    }

    private void OnPickImageFrameColorPreview(object sender, MouseButtonEventArgs e)
    {
        e.Handled = true;
        var it = _vm.Board.SelectedItem;
        if (it is not { Kind: ImageItemViewModel.BoardObjectKind.Image })
            return;
        // An ARGB of 0 is treated as no frame colour, so the picker starts from a fixed default
        // instead.
        var initial = ArgbToColor(it.ImageFrameArgb != 0 ? it.ImageFrameArgb : 0xFFF2F2F2);
        var picked = PickColorWithSuppressedStatusBar(initial, true, "Pick Image Border Color", CreateColorPreview(argb =>
        {
            it.ImageFrameArgb = argb;
            // Previewing on a frameless image also gives it a 2 px border, so the chosen colour
            // shows while picking.
            if (it.ImageFrameThicknessPx <= 0d)
                it.ImageFrameThicknessPx = 2.0d;
        }));
        if (picked is { } color)
        {
            // The confirm path repeats the thickness rule, so a confirmed pick always leaves a
            // positive border width.
            it.ImageFrameArgb = ColorToArgb(color);
            if (it.ImageFrameThicknessPx <= 0d)
                it.ImageFrameThicknessPx = 2.0d;
        }
    }

    private void OnImageFrameColorSwatchClick(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        var it = _vm.Board.SelectedItem;
        if (it is not { Kind: ImageItemViewModel.BoardObjectKind.Image })
            return;
        if (TryGetTagColor(sender, out var color))
        {
            // Swatches follow the same rule: set the colour and give a 2 px width when the width
            // is zero or less.
            it.ImageFrameArgb = ColorToArgb(color);
            if (it.ImageFrameThicknessPx <= 0d)
                it.ImageFrameThicknessPx = 2.0d;
        }
    }

    /// <summary>
    /// Returns null for any item that is not a video, so callers never act on an item of the wrong
    /// kind.
    /// </summary>
    private ImageItemViewModel? ResolveVideoContextItem(object? sender)
    {
        var it = (sender as FrameworkElement)?.DataContext as ImageItemViewModel ?? _vm.Board.SelectedItem;
        return it is { Kind: ImageItemViewModel.BoardObjectKind.Video } ? it : null;
    }

    /// <summary>
    /// Same lookup as the video resolver, keeping only model items.
    /// </summary>
    private ImageItemViewModel? ResolveModelContextItem(object? sender)
    {
        var it = (sender as FrameworkElement)?.DataContext as ImageItemViewModel ?? _vm.Board.SelectedItem;
        return it is { Kind: ImageItemViewModel.BoardObjectKind.Model } ? it : null;
    }

    /// <summary>
    /// Same lookup again, keeping only audio items.
    /// </summary>
    private ImageItemViewModel? ResolveAudioContextItem(object? sender)
    {
        var it = (sender as FrameworkElement)?.DataContext as ImageItemViewModel ?? _vm.Board.SelectedItem;
        return it is { Kind: ImageItemViewModel.BoardObjectKind.Audio } ? it : null;
    }

    private void OnToggleAudioPlaybackClick(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        // The item, possibly null, is passed straight on to the view model.
        _vm.ToggleAudioPlayback(ResolveAudioContextItem(sender));
    }

    private void OnStopAudioPlaybackClick(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        var item = ResolveAudioContextItem(sender);
        // Stops playback only when the active playback belongs to this item, so another clip's
        // stop button leaves it running.
        if (_vm.IsAudioPlaybackActiveFor(item))
            _vm.StopActiveAudioPlayback();
    }

    private void OnToggleModelInspectionClick(object sender, RoutedEventArgs e)
    {
        var item = ResolveModelContextItem(sender);
        if (item is null)
            return;
        // Acts as a toggle: closes the inspector if it is open for this item, otherwise asks for
        // this item to be inspected.
        if (_vm.IsModelInspectorOpenFor(item))
            _vm.RequestCloseActiveModelInspection();
        else
            _vm.RequestInspectModel(item);
    }

    /// <summary>
    /// An async void event handler; ConfigureAwait(true) resumes on the UI thread after the
    /// refresh.
    /// </summary>
    private async void OnRefreshModelPreviewClick(object sender, RoutedEventArgs e)
    {
        var item = ResolveModelContextItem(sender);
        if (item is not null)
            await _vm.RefreshModelPreviewAsync(item).ConfigureAwait(true);
    }

    private void OnToggleVideoPlaybackClick(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        var item = ResolveVideoContextItem(sender);
        // Each video handler returns early when the item did not resolve to a video.
        if (item is null) return;
        _vm.ToggleVideoPlayback(item);
    }

    private void OnOpenVideoSourceClick(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        var item = ResolveVideoContextItem(sender);
        if (item is null) return;
        _vm.OpenVideoExternally(item);
    }

    private void OnCopyVideoUrlClick(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        var item = ResolveVideoContextItem(sender);
        if (item is null) return;
        _vm.CopyVideoUrlToClipboard(item);
    }

    private void OnRefreshVideoPosterClick(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        var item = ResolveVideoContextItem(sender);
        if (item is null) return;
        _vm.RefreshVideoPoster(item);
    }

    private void OnPenWidthPresetClick(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        // Preset values come from the button's Tag; a Tag that yields no double leaves the setting
        // unchanged.
        if (TryGetTagDouble(sender, out var v))
            _vm.PenWidthPx = v;
    }

    private void OnPenSmoothingPresetClick(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        // Same Tag rule as the width preset, applied to pen smoothing.
        if (TryGetTagDouble(sender, out var v))
            _vm.PenSmoothing = v;
    }

    private void OnPenJoinTolerancePresetClick(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        // Same Tag rule, applied to the join tolerance.
        if (TryGetTagDouble(sender, out var v))
            _vm.PenJoinTolerancePx = v;
    }

    private void OnPickSegmentationColorPreview(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        var barItem = SelectionOptionsBarView.ResolveContext(sender as FrameworkElement);
        var it = barItem?.Item ?? (sender as FrameworkElement)?.DataContext as ImageItemViewModel ?? _vm.Board.SelectedItem;
        if (it is not { Kind: ImageItemViewModel.BoardObjectKind.Group })
            return;
        // The starting colour is read from the resolved group, even when several groups are
        // targets.
        var initial = ArgbToColor(it.GroupSegmentation.LineArgb);
        var targets = barItem?.IsPlacement == true
            ? new System.Collections.Generic.List<ImageItemViewModel>()
            : _vm.Board.Items.Where(x => x.IsSelected && x.Kind == ImageItemViewModel.BoardObjectKind.Group).ToList();
        if (targets.Count == 0)
            targets.Add(it);
        // Line colours are recorded on each group's GroupSegmentation before the picker opens.
        var restoreLines = CaptureColors(targets, group => group.GroupSegmentation.LineArgb, (group, argb) => group.GroupSegmentation.LineArgb = argb);
        // Unlike the group tint, the segmentation line picker takes no gradient callback.
        var picked = PickColorWithSuppressedStatusBar(initial, true, "Pick Segmentation Line",
            CreateColorPreview(targets, (group, argb) => group.GroupSegmentation.LineArgb = argb),
            sender as FrameworkElement);
        if (picked is not { } color)
        {
            restoreLines();
            return;
        }

        var argb = ColorToArgb(color);
        if (targets.Count == 0)
            it.GroupSegmentation.LineArgb = argb;
        else
            foreach (var group in targets)
                group.GroupSegmentation.LineArgb = argb;
    }

    /// <summary>
    /// Both shape handlers share PickShapeColor, passing a read and a write delegate for the
    /// property they edit.
    /// </summary>
    private void OnPickShapeFillPreview(object sender, RoutedEventArgs e)
        => PickShapeColor(sender, e, "Pick Shape Fill", item => item.ShapeFillArgb, (item, argb) => item.ShapeFillArgb = argb);

    private void OnPickShapeBorderPreview(object sender, RoutedEventArgs e)
        => PickShapeColor(sender, e, "Pick Shape Border", item => item.ShapeBorderArgb, (item, argb) => item.ShapeBorderArgb = argb);

    /// <summary>
    /// Same target rule as the note tint: a placement recolours only its draft, otherwise every
    /// selected shape is recoloured together.
    /// </summary>
    private void PickShapeColor(object sender, RoutedEventArgs e, string title, Func<ImageItemViewModel, uint> read, Action<ImageItemViewModel, uint> apply)
    {
        e.Handled = true;
        var barItem = SelectionOptionsBarView.ResolveContext(sender as FrameworkElement);
        var it = barItem?.Item ?? _vm.Board.SelectedItem;
        if (it is not { Kind: ImageItemViewModel.BoardObjectKind.Shape })
            return;

        var targets = barItem?.IsPlacement == true
            ? new List<ImageItemViewModel>()
            : _vm.Board.Items.Where(item => item.IsSelected && item.Kind == ImageItemViewModel.BoardObjectKind.Shape).ToList();
        if (targets.Count == 0)
            targets.Add(it);
        // The same read and apply delegates drive the recorded restore, the preview and the final
        // write.
        var restoreColors = CaptureColors(targets, read, apply);
        // The starting colour comes from the resolved shape through the supplied read delegate.
        var picked = PickColorWithSuppressedStatusBar(ArgbToColor(read(it)), true, title, CreateColorPreview(targets, apply), sender as FrameworkElement);
        if (picked is not { } color)
        {
            restoreColors();
            return;
        }

        var argb = ColorToArgb(color);
        foreach (var item in targets)
            apply(item, argb);
    }

    private void OnPickLinkColourPreview(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        var barItem = SelectionOptionsBarView.ResolveContext(sender as FrameworkElement);
        // The link comes from the bar context, then the sender's data context, then the board's
        // selected link.
        var link = barItem?.Link ?? (sender as FrameworkElement)?.DataContext as BoardLinkViewModel ?? _vm.Board.SelectedLink;
        if (link is null)
            return;

        // A placement recolours only the arrow draft; otherwise every selected link is recoloured.
        var targets = barItem?.IsPlacement == true
            ? new List<BoardLinkViewModel>()
            : _vm.Board.Links.Where(candidate => candidate.IsSelected).ToList();
        if (targets.Count == 0)
            targets.Add(link);
        // Link colours are recorded before picking so a cancel can put each one back.
        var restoreColours = CaptureColors(targets, target => target.ColorArgb, (target, argb) => target.ColorArgb = argb);
        // Alpha is not offered for arrow colours.
        var picked = PickColorWithSuppressedStatusBar(ArgbToColor(link.ColorArgb), false, "Pick Arrow Colour", CreateLinkColorPreview(targets), sender as FrameworkElement);
        if (picked is not { } color)
        {
            restoreColours();
            return;
        }

        // A confirmed pick writes the same ARGB to every target link.
        var argb = ColorToArgb(color);
        foreach (var target in targets)
            target.ColorArgb = argb;
    }
}
