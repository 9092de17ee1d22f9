/*
 * Code-behind for a WPF options bar that acts on the selected board item. It runs two popup
 * pickers, one for emoji icons and one for interactive styles. It also edits icon colours and
 * feedback note colours directly, manages video playback and timestamp markers, and sends the
 * remaining colour and playback buttons as relay events to a dispatcher on the main window. The
 * picker and timestamp controls are found by name when a deferred section realises its content, so
 * they stay null until then. Each picker records the item it was opened for, and any change of
 * DataContext closes both pickers.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using InRef.ViewModels;

namespace InRef.Controls;

public partial class SelectionOptionsBarView : UserControl
{
    /// <summary>
    /// Item the emoji picker was opened for; a chosen icon goes to this item, not to the current
    /// selection. Cleared on uncheck or close.
    /// </summary>
    private ImageItemViewModel? _emojiPickerItem;
    /// <summary>
    /// Set only after a deferred section containing the emoji toggle is realised; until then, every
    /// use goes through a null check.
    /// </summary>
    private ToggleButton? _emojiPickerToggle;
    private EditorPopupSurface? _emojiPickerPopup;
    private InRef.Windows.IconPickerView? _actionBarEmojiPicker;
    /// <summary>
    /// Item the style picker was opened for; a chosen style is applied only if the context still
    /// holds this same instance.
    /// </summary>
    private ImageItemViewModel? _interactiveStylePickerItem;
    private ToggleButton? _interactiveStylePickerToggle;
    private EditorPopupSurface? _interactiveStylePickerPopup;
    private InteractiveStylePickerView? _actionBarInteractiveStylePicker;
    /// <summary>
    /// Found by name in deferred content; the add, remove and selection handlers do nothing useful
    /// while it is null.
    /// </summary>
    private ComboBox? _videoTimestampCombo;
    private Button? _removeVideoTimestampButton;

    public SelectionOptionsBarView()
    {
        InitializeComponent();
        // Registers the relay's event on this control, so actions raised through
        // InspectorActionRelay reach the static dispatcher handler.
        AddHandler(InspectorActionRelay.RequestedEvent, new EventHandler<InspectorActionRequestedEventArgs>(OnInspectorActionRequested));
        // A new DataContext means a new selection, so open pickers are closed before they can act
        // on the previous item.
        DataContextChanged += OnSelectionContextChanged;
    }

    /// <summary>
    /// Looks up named controls in the realised section's name scope and caches them. Each group is
    /// assigned only when its toggle or combo is present, so a section without those controls keeps
    /// the references an earlier section supplied.
    /// </summary>
    private void OnDeferredSectionContentRealized(object sender, EventArgs e)
    {
        if (sender is not DeferredSelectionOptionsSection section || section.RealizedContent is not FrameworkElement content)
        {
            return;
        }

        if (content.FindName("EmojiPickerToggle") is ToggleButton emojiPickerToggle)
        {
            _emojiPickerToggle = emojiPickerToggle;
            _emojiPickerPopup = content.FindName("EmojiPickerPopup") as EditorPopupSurface;
            _actionBarEmojiPicker = content.FindName("ActionBarEmojiPicker") as InRef.Windows.IconPickerView;
        }

        if (content.FindName("InteractiveStylePickerToggle") is ToggleButton interactiveStylePickerToggle)
        {
            _interactiveStylePickerToggle = interactiveStylePickerToggle;
            _interactiveStylePickerPopup = content.FindName("InteractiveStylePickerPopup") as EditorPopupSurface;
            _actionBarInteractiveStylePicker = content.FindName("ActionBarInteractiveStylePicker") as InteractiveStylePickerView;
        }

        if (content.FindName("VideoTimestampCombo") is ComboBox videoTimestampCombo)
        {
            _videoTimestampCombo = videoTimestampCombo;
            _removeVideoTimestampButton = content.FindName("RemoveVideoTimestampButton") as Button;
        }
    }

    /// <summary>
    /// Uses the source's own DataContext if it is a context. Otherwise it climbs visual or logical
    /// parents to the nearest SelectionOptionsBarView that has a context, and returns null when the
    /// source is null or no ancestor qualifies.
    /// </summary>
    internal static SelectionOptionsBarContext? ResolveContext(FrameworkElement? source)
    {
        if (source?.DataContext is SelectionOptionsBarContext directContext)
        {
            return directContext;
        }

        for (DependencyObject? current = source; current is not null; current = GetVisualOrLogicalParent(current))
        {
            if (current is SelectionOptionsBarView view &&
                view.DataContext is SelectionOptionsBarContext viewContext)
            {
                return viewContext;
            }
        }

        return null;
    }

    /// <summary>
    /// Prefers the visual parent and falls back to the logical parent when there is none.
    /// VisualTreeHelper throws InvalidOperationException for objects that are not visuals, so the
    /// catch also uses the logical tree for those.
    /// </summary>
    private static DependencyObject? GetVisualOrLogicalParent(DependencyObject current)
    {
        try
        {
            return VisualTreeHelper.GetParent(current) ?? LogicalTreeHelper.GetParent(current);
        }
        catch (InvalidOperationException)
        {
            return LogicalTreeHelper.GetParent(current);
        }
    }

    /// <summary>
    /// Opens only for an icon item that is still the board's selected item; in any other case the
    /// picker is closed at once, which unchecks the toggle.
    /// </summary>
    private void OnEmojiPickerToggleChecked(object sender, RoutedEventArgs e)
    {
        if (DataContext is SelectionOptionsBarContext { IsEmoji: true, Item: { } item } context &&
            item.IsIcon &&
            ReferenceEquals(context.Owner.Board.SelectedItem, item))
        {
            _emojiPickerItem = item;
            _actionBarEmojiPicker?.PrepareForOpen();
            return;
        }

        CloseEmojiPicker();
    }

    private void OnEmojiPickerToggleUnchecked(object sender, RoutedEventArgs e)
    {
        _emojiPickerItem = null;
    }

    /// <summary>
    /// Applies the icon to the item captured when the picker opened, then closes the picker whether
    /// or not a replacement happened.
    /// </summary>
    private void OnActionBarEmojiChosen(object sender, InRef.Windows.IconChosenEventArgs e)
    {
        if (_emojiPickerItem is { } item &&
            DataContext is SelectionOptionsBarContext context)
        {
            context.Owner.TryReplaceSelectedIcon(item, e.Icon);
        }

        CloseEmojiPicker();
    }

    private void OnActionBarEmojiCloseRequested(object sender, EventArgs e)
    {
        CloseEmojiPicker();
    }

    /// <summary>
    /// The button's Tag chooses the channel. "Secondary" and "Tertiary" map to their own channels,
    /// and any other value, including a missing Tag, maps to primary. For example, Tag "Tertiary"
    /// starts from the tertiary colour and the tertiary gradient.
    /// </summary>
    private void OnPickIconTintPreview(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        if (DataContext is not SelectionOptionsBarContext { IsEmoji: true, Item: { IsIcon: true } item } context)
        {
            return;
        }

        var channel = (sender as FrameworkElement)?.Tag as string;
        var initial = channel switch
        {
            "Secondary" => item.IconSecondaryColorArgb,
            "Tertiary" => item.IconTertiaryColorArgb,
            _ => item.IconPrimaryColorArgb,
        };
        // A gradient is offered as the starting value only when that channel already has one.
        IReadOnlyList<uint>? initialGradient = channel switch
        {
            "Secondary" => item.HasIconSecondaryGradient ? item.IconSecondaryGradientArgb : null,
            "Tertiary" => item.HasIconTertiaryGradient ? item.IconTertiaryGradientArgb : null,
            _ => item.HasIconPrimaryGradient ? item.IconPrimaryGradientArgb : null,
        };

        IReadOnlyList<uint>? pickedGradient = null;
        // The preview callback writes each colour to the chosen channel as it changes. The
        // gradient callback stores a normalised gradient for use after the picker returns.
        var color = InRef.Services.ColorPickerService.PickColor(
            Window.GetWindow(this),
            ToColor(initial),
            false,
            $"Pick {channel ?? "Primary"} Icon Colour",
            context.Owner.Board,
            colour =>
            {
                var argb = ToArgb(colour);
                switch (channel)
                {
                    case "Secondary":
                        item.IconSecondaryColorArgb = argb;
                        break;
                    case "Tertiary":
                        item.IconTertiaryColorArgb = argb;
                        break;
                    default:
                        item.IconPrimaryColorArgb = argb;
                        break;
                }
            },
            sender as FrameworkElement,
            gradient => pickedGradient = InRef.Services.IconVectorArtwork.NormalizeGradient(gradient),
            initialGradient);

        // A gradient of two or more stops takes priority over the returned colour. The channel's
        // solid colour becomes the first stop with alpha forced to opaque: 0x80112233 goes through
        // ToColor and ToArgb to 0xFF112233. The early return skips the solid-colour branch.
        if (pickedGradient is { Count: >= 2 })
        {
            var firstArgb = ToArgb(ToColor(pickedGradient[0]));
            switch (channel)
            {
                case "Secondary":
                    item.IconSecondaryColorArgb = firstArgb;
                    item.SetIconSecondaryGradient(pickedGradient);
                    break;
                case "Tertiary":
                    item.IconTertiaryColorArgb = firstArgb;
                    item.SetIconTertiaryGradient(pickedGradient);
                    break;
                default:
                    item.IconPrimaryColorArgb = firstArgb;
                    item.SetIconPrimaryGradient(pickedGradient);
                    break;
            }

            return;
        }

        // With no colour returned, the channel keeps whatever the preview callback last wrote;
        // nothing is reverted here.
        if (color is not null)
        {
            switch (channel)
            {
                case "Secondary":
                    item.IconSecondaryColorArgb = ToArgb(color.Value);
                    break;
                case "Tertiary":
                    item.IconTertiaryColorArgb = ToArgb(color.Value);
                    break;
                default:
                    item.IconPrimaryColorArgb = ToArgb(color.Value);
                    break;
            }
        }
    }

    /// <summary>
    /// A Tag of "White", in any letter case, gives opaque white; any other Tag, or none, gives
    /// opaque black. Setting the monochrome flag afterwards makes that colour take effect.
    /// </summary>
    private void OnSetIconMonoColor(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        if (DataContext is not SelectionOptionsBarContext { IsEmoji: true, Item: { IsIcon: true } item })
        {
            return;
        }

        item.IconMonoColorArgb = string.Equals((sender as FrameworkElement)?.Tag as string, "White", StringComparison.OrdinalIgnoreCase)
            ? 0xFFFFFFFFu
            : 0xFF000000u;
        item.IconIsMonochrome = true;
    }

    /// <summary>
    /// Opening needs CanEditInteractive; without it the toggle is reset at once.
    /// </summary>
    private void OnInteractiveStylePickerToggleChecked(object sender, RoutedEventArgs e)
    {
        if (DataContext is not SelectionOptionsBarContext { CanEditInteractive: true } context)
        {
            CloseInteractiveStylePicker();
            return;
        }

        _interactiveStylePickerItem = context.Item;
        _actionBarInteractiveStylePicker?.PrepareForOpen();
    }

    private void OnInteractiveStylePickerToggleUnchecked(object sender, RoutedEventArgs e)
    {
        _interactiveStylePickerItem = null;
    }

    /// <summary>
    /// Compares by reference so a style chosen after the selection moved to another item is
    /// dropped; the picker closes in either case.
    /// </summary>
    private void OnActionBarInteractiveStyleChosen(object sender, InteractiveStyleChosenEventArgs e)
    {
        if (_interactiveStylePickerItem is { } item &&
            DataContext is SelectionOptionsBarContext context &&
            ReferenceEquals(context.Item, item))
        {
            context.TrySetInteractiveStyle(e.InteractiveStyle);
        }

        CloseInteractiveStylePicker();
    }

    /// <summary>
    /// The click is marked handled even when there is no context.
    /// </summary>
    private void OnToggleInteractiveState(object sender, RoutedEventArgs e)
    {
        if (DataContext is SelectionOptionsBarContext context)
        {
            context.TryToggleInteractiveState();
        }

        e.Handled = true;
    }

    private void OnSelectionContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        CloseEmojiPicker();
        CloseInteractiveStylePicker();
    }

    /// <summary>
    /// SetCurrentValue unchecks the toggle without replacing a binding on IsChecked; the item is
    /// cleared here as well in case the toggle was already unchecked.
    /// </summary>
    private void CloseInteractiveStylePicker()
    {
        if (_interactiveStylePickerPopup is not null)
        {
            _interactiveStylePickerPopup.IsOpen = false;
        }

        _interactiveStylePickerToggle?.SetCurrentValue(ToggleButton.IsCheckedProperty, false);
        _interactiveStylePickerItem = null;
    }

    private void CloseEmojiPicker()
    {
        if (_emojiPickerPopup is not null)
        {
            _emojiPickerPopup.IsOpen = false;
        }

        _emojiPickerToggle?.SetCurrentValue(ToggleButton.IsCheckedProperty, false);
        _emojiPickerItem = null;
    }

    /// <summary>
    /// Static because the sender identifies the source. Requests are dispatched only when the
    /// sender's window is a MainWindow; any other window ignores them.
    /// </summary>
    private static void OnInspectorActionRequested(object? sender, InspectorActionRequestedEventArgs e)
    {
        if (sender is DependencyObject source &&
            Window.GetWindow(source) is MainWindow window)
        {
            InspectorActionDispatcher.Dispatch(window, e);
        }
    }

    /// <summary>
    /// Text colour picking, like the other relay handlers below, is not done here but passed to the
    /// dispatcher with the original sender and event arguments.
    /// </summary>
    private void OnPickTextColorPreview(object sender, RoutedEventArgs e)
    {
        InspectorActionRelay.Raise(this, InspectorActionKind.PickTextColor, sender, e);
    }

    private void OnPickNoteTintPreview(object sender, RoutedEventArgs e)
    {
        InspectorActionRelay.Raise(this, InspectorActionKind.PickNoteTint, sender, e);
    }

    /// <summary>
    /// Same preview-then-final pattern as the icon tint, without gradient support. The callback
    /// recolours the note live, and a returned colour is written again at the end.
    /// </summary>
    private void OnPickFeedbackNoteColour(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        if (DataContext is not SelectionOptionsBarContext { FeedbackNote: { } note } context)
        {
            return;
        }

        var color = InRef.Services.ColorPickerService.PickColor(
            Window.GetWindow(this),
            ToColor(note.ColorArgb),
            false,
            "Pick Feedback Note Colour",
            context.Owner.Board,
            color =>
            {
            note.ColorArgb = ToArgb(color);
            },
            sender as FrameworkElement);
        if (color is not null)
        {
            note.ColorArgb = ToArgb(color.Value);
        }
    }

    private void OnPickContainerTintPreview(object sender, RoutedEventArgs e)
    {
        InspectorActionRelay.Raise(this, InspectorActionKind.PickContainerTint, sender, e);
    }

    private void OnPickSegmentationColorPreview(object sender, RoutedEventArgs e)
    {
        InspectorActionRelay.Raise(this, InspectorActionKind.PickSegmentationColor, sender, e);
    }

    private void OnPickFolderTintPreview(object sender, RoutedEventArgs e)
    {
        InspectorActionRelay.Raise(this, InspectorActionKind.PickFolderTint, sender, e);
    }

    private void OnPickShapeFillPreview(object sender, RoutedEventArgs e)
    {
        InspectorActionRelay.Raise(this, InspectorActionKind.PickShapeFill, sender, e);
    }

    private void OnPickShapeBorderPreview(object sender, RoutedEventArgs e)
    {
        InspectorActionRelay.Raise(this, InspectorActionKind.PickShapeBorder, sender, e);
    }

    private void OnPickLinkColourPreview(object sender, RoutedEventArgs e)
    {
        InspectorActionRelay.Raise(this, InspectorActionKind.PickLinkColor, sender, e);
    }

    private void OnToggleAudioPlaybackClick(object sender, RoutedEventArgs e)
    {
        InspectorActionRelay.Raise(this, InspectorActionKind.ToggleAudioPlayback, sender, e);
    }

    private void OnToggleVideoPlaybackClick(object sender, RoutedEventArgs e)
    {
        InspectorActionRelay.Raise(this, InspectorActionKind.ToggleVideoPlayback, sender, e);
    }

    /// <summary>
    /// Restart applies only when the context item is a video.
    /// </summary>
    private void OnRestartVideoPlaybackClick(object sender, RoutedEventArgs e)
    {
        if (DataContext is SelectionOptionsBarContext context &&
            context.Item is { IsVideo: true } item)
        {
            context.Owner.RestartVideoPlayback(item);
        }
    }

    /// <summary>
    /// Selects whatever AddVideoTimestamp returns, so the combo shows the new marker.
    /// </summary>
    private void OnAddVideoTimestampClick(object sender, RoutedEventArgs e)
    {
        if (_videoTimestampCombo is not null &&
            DataContext is SelectionOptionsBarContext context &&
            context.Item is { IsVideo: true } item)
        {
            _videoTimestampCombo.SelectedItem = context.Owner.AddVideoTimestamp(item);
        }
    }

    private void OnRemoveVideoTimestampClick(object sender, RoutedEventArgs e)
    {
        // Returns early unless a marker is selected and the context item is a video.
        if (_videoTimestampCombo?.SelectedItem is not VideoTimestampMarker marker ||
            DataContext is not SelectionOptionsBarContext context ||
            context.Item is not { IsVideo: true } item)
        {
            return;
        }

        // The selection is cleared only when the owner reports that the marker was removed.
        if (context.Owner.RemoveVideoTimestamp(item, marker))
        {
            _videoTimestampCombo.SelectedIndex = -1;
        }
    }

    /// <summary>
    /// The remove button's enabled state is updated before the early return, so it follows the
    /// selection even when no seek happens. A selected marker then seeks the video to its Seconds
    /// value.
    /// </summary>
    private void OnVideoTimestampSelected(object sender, SelectionChangedEventArgs e)
    {
        if (_removeVideoTimestampButton is not null)
        {
            _removeVideoTimestampButton.IsEnabled = sender is ComboBox comboBox &&
                comboBox.SelectedItem is VideoTimestampMarker;
        }

        if (sender is not ComboBox selector ||
            selector.SelectedItem is not VideoTimestampMarker marker ||
            DataContext is not SelectionOptionsBarContext context ||
            context.Item is not { IsVideo: true } item)
        {
            return;
        }

        context.Owner.SeekVideoPlayback(item, marker.Seconds);
    }

    /// <summary>
    /// Unpacks a packed 32-bit value from high byte to low: 0xFF336699 gives A=0xFF, R=0x33,
    /// G=0x66, B=0x99.
    /// </summary>
    private static Color ToColor(uint argb)
    {
        return Color.FromArgb(
            (byte)(argb >> 24),
            (byte)(argb >> 16),
            (byte)(argb >> 8),
            (byte)argb);
    }

    /// <summary>
    /// Drops the colour's alpha and always packs it as opaque; a colour with A=0x40, R=0x12,
    /// G=0x34, B=0x56 becomes 0xFF123456.
    /// </summary>
    private static uint ToArgb(Color color)
    {
        return 0xFF000000
               | ((uint)color.R << 16)
               | ((uint)color.G << 8)
               | color.B;
    }
}
