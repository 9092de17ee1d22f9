/*
 * Carries inspector UI events from nested detail views up to the main window, so the views hold no
 * handler bodies of their own. A detail view's handler calls Relay, which raises a bubbling routed
 * event from the view tagged with an action kind, the original sender and the original event
 * arguments. InspectorPanelView listens for that event, finds its hosting MainWindow and passes
 * the request to the dispatcher. The dispatcher maps the action kind to a method name and invokes
 * that non-public MainWindow method by reflection. A dispatched request is marked handled so it
 * stops bubbling.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace InRef.Controls;

// Routed markup events decouple the presentation surface from the window
// orchestrator. The view declares intent; MainWindow decides how to service it.
public static class InspectorActionDispatcher
{
    /// <summary>
    /// Maps action kinds to names of non-public instance methods on MainWindow; each name is
    /// resolved by string at dispatch time, so it must match the method's exact spelling, including
    /// the Colour form used for link colour.
    /// </summary>
    private static readonly IReadOnlyDictionary<InspectorActionKind, string> HandlerNames =
        new Dictionary<InspectorActionKind, string>
        {
            [InspectorActionKind.WorkspaceSurfaceActivated] = "OnWorkspaceSurfaceActivated",
            [InspectorActionKind.PickTextColor] = "OnPickTextColorPreview",
            [InspectorActionKind.EditTextOnBoard] = "OnEditSelectedTextOnBoardClick",
            [InspectorActionKind.CopyCodeBlock] = "OnCopyCodeBlockClick",
            [InspectorActionKind.OpenFontLibrary] = "OnOpenFontLibraryClick",
            [InspectorActionKind.InstalledFontSelectionChanged] = "OnInstalledTextFontSelectionChanged",
            [InspectorActionKind.InstalledFontInputGotKeyboardFocus] = "OnInstalledTextFontInputGotKeyboardFocus",
            [InspectorActionKind.InstalledFontInputTextChanged] = "OnInstalledTextFontInputTextChanged",
            [InspectorActionKind.InstalledFontInputLostKeyboardFocus] = "OnInstalledTextFontInputLostKeyboardFocus",
            [InspectorActionKind.PickTextBoxFill] = "OnPickTextBoxFillPreview",
            [InspectorActionKind.PickTextBoxBorder] = "OnPickTextBoxBorderPreview",
            [InspectorActionKind.PickNoteTint] = "OnPickNoteTintPreview",
            [InspectorActionKind.PickContainerTint] = "OnPickContainerTintPreview",
            [InspectorActionKind.PickFolderTint] = "OnPickFolderTintPreview",
            [InspectorActionKind.FolderTintSwatch] = "OnFolderTintSwatchClick",
            [InspectorActionKind.PickImageFrameColor] = "OnPickImageFrameColorPreview",
            [InspectorActionKind.ImageFrameColorSwatch] = "OnImageFrameColorSwatchClick",
            [InspectorActionKind.ToggleAudioPlayback] = "OnToggleAudioPlaybackClick",
            [InspectorActionKind.StopAudioPlayback] = "OnStopAudioPlaybackClick",
            [InspectorActionKind.ToggleModelInspection] = "OnToggleModelInspectionClick",
            [InspectorActionKind.RefreshModelPreview] = "OnRefreshModelPreviewClick",
            [InspectorActionKind.ToggleVideoPlayback] = "OnToggleVideoPlaybackClick",
            [InspectorActionKind.OpenVideoSource] = "OnOpenVideoSourceClick",
            [InspectorActionKind.CopyVideoUrl] = "OnCopyVideoUrlClick",
            [InspectorActionKind.RefreshVideoPoster] = "OnRefreshVideoPosterClick",
            [InspectorActionKind.PickSegmentationColor] = "OnPickSegmentationColorPreview",
            [InspectorActionKind.PickFlowFill] = "OnPickFlowFillPreview",
            [InspectorActionKind.PickFlowBorder] = "OnPickFlowBorderPreview",
            [InspectorActionKind.PickFlowText] = "OnPickFlowTextPreview",
            [InspectorActionKind.PickShapeFill] = "OnPickShapeFillPreview",
            [InspectorActionKind.PickShapeBorder] = "OnPickShapeBorderPreview",
            [InspectorActionKind.PickLinkColor] = "OnPickLinkColourPreview"
        };

    // Bind every routed action to the existing behavioral owner. Unknown
    // actions and missing methods are ignored.
    public static void Dispatch(MainWindow window, InspectorActionRequestedEventArgs request)
    {
        // A kind without an entry returns without setting Handled, so the request keeps bubbling
        // to outer elements.
        if (!HandlerNames.TryGetValue(request.Action, out var handlerName)) return;

        // GetMethod by name alone ignores parameters and throws AmbiguousMatchException if the
        // name is overloaded; a found method must take exactly two parameters, or Invoke throws on
        // the argument count.
        var method = typeof(MainWindow).GetMethod(
            handlerName,
            System.Reflection.BindingFlags.Instance |
            System.Reflection.BindingFlags.NonPublic);
        if (method is null) return;

        // For example, a CopyCodeBlock request raised from a button calls
        // MainWindow.OnCopyCodeBlockClick(button, originalArgs); if that handler throws, the
        // exception arrives wrapped in TargetInvocationException and Handled stays false.
        method.Invoke(window, new object?[] { request.SourceElement, request.OriginalArgs });
        request.Handled = true;
    }
}

/// <summary>
/// Keeps the control that triggered the action apart from the routed Source, because the event is
/// raised on the view rather than on that control.
/// </summary>
public sealed class InspectorActionRequestedEventArgs : RoutedEventArgs
{
    public InspectorActionRequestedEventArgs(
        RoutedEvent routedEvent,
        InspectorActionKind action,
        object? sourceElement,
        RoutedEventArgs originalArgs) : base(routedEvent)
    {
        Action = action;
        SourceElement = sourceElement;
        OriginalArgs = originalArgs;
    }

    public InspectorActionKind Action { get; }
    public object? SourceElement { get; }
    public RoutedEventArgs OriginalArgs { get; }
}

public static class InspectorActionRelay
{
    /// <summary>
    /// Bubble routing lets one handler on an ancestor, such as InspectorPanelView, receive requests
    /// raised by any inspector view nested inside it.
    /// </summary>
    public static readonly RoutedEvent RequestedEvent = EventManager.RegisterRoutedEvent(
        "InspectorActionRequested",
        RoutingStrategy.Bubble,
        typeof(EventHandler<InspectorActionRequestedEventArgs>),
        typeof(InspectorActionRelay));

    public static void Raise(
        UIElement origin,
        InspectorActionKind action,
        object? sourceElement,
        RoutedEventArgs originalArgs)
    {
        // The event starts at origin, so handlers on origin itself run first and then those on
        // each ancestor in turn.
        origin.RaiseEvent(new InspectorActionRequestedEventArgs(
            RequestedEvent,
            action,
            sourceElement,
            originalArgs));
    }
}

public abstract class InspectorDetailsViewBase : UserControl
{
    // Lets an inspector present itself as the fixed action bar without
    // forking its actions.
    public bool IsActionBarPresentation
    {
        get => (bool)GetValue(IsActionBarPresentationProperty);
        set => SetValue(IsActionBarPresentationProperty, value);
    }

    /// <summary>
    /// Defaults to false and registers no change callback, so a change takes effect only through
    /// whatever bindings or triggers read the property.
    /// </summary>
    public static readonly DependencyProperty IsActionBarPresentationProperty =
        DependencyProperty.Register(
            nameof(IsActionBarPresentation),
            typeof(bool),
            typeof(InspectorDetailsViewBase),
            new PropertyMetadata(false));

    /// <summary>
    /// Raises from this view rather than from sender, but passes sender along as SourceElement so
    /// the window handler still sees the control that was clicked or edited.
    /// </summary>
    protected void Relay(InspectorActionKind action, object sender, RoutedEventArgs args)
    {
        InspectorActionRelay.Raise(this, action, sender, args);
    }

    /*
     * The handler bodies deliberately remain in MainWindow; these only relay.
     */
    protected void OnPickTextColorPreview(object sender, MouseButtonEventArgs e) => Relay(InspectorActionKind.PickTextColor, sender, e);
    protected void OnEditSelectedTextOnBoardClick(object sender, RoutedEventArgs e) => Relay(InspectorActionKind.EditTextOnBoard, sender, e);
    protected void OnCopyCodeBlockClick(object sender, RoutedEventArgs e) => Relay(InspectorActionKind.CopyCodeBlock, sender, e);
    protected void OnOpenFontLibraryClick(object sender, RoutedEventArgs e) => Relay(InspectorActionKind.OpenFontLibrary, sender, e);
    /// <summary>
    /// Selection, focus and text events are relayed the same way; their concrete args travel
    /// unchanged as OriginalArgs, so the window handler can use its own specific parameter type.
    /// </summary>
    protected void OnInstalledTextFontSelectionChanged(object sender, SelectionChangedEventArgs e) => Relay(InspectorActionKind.InstalledFontSelectionChanged, sender, e);
    protected void OnInstalledTextFontInputGotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e) => Relay(InspectorActionKind.InstalledFontInputGotKeyboardFocus, sender, e);
    protected void OnInstalledTextFontInputTextChanged(object sender, TextChangedEventArgs e) => Relay(InspectorActionKind.InstalledFontInputTextChanged, sender, e);
    protected void OnInstalledTextFontInputLostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e) => Relay(InspectorActionKind.InstalledFontInputLostKeyboardFocus, sender, e);
    protected void OnPickTextBoxFillPreview(object sender, MouseButtonEventArgs e) => Relay(InspectorActionKind.PickTextBoxFill, sender, e);
    protected void OnPickTextBoxBorderPreview(object sender, MouseButtonEventArgs e) => Relay(InspectorActionKind.PickTextBoxBorder, sender, e);
    protected void OnPickNoteTintPreview(object sender, MouseButtonEventArgs e) => Relay(InspectorActionKind.PickNoteTint, sender, e);
    protected void OnPickFolderTintPreview(object sender, MouseButtonEventArgs e) => Relay(InspectorActionKind.PickFolderTint, sender, e);
    protected void OnFolderTintSwatchClick(object sender, RoutedEventArgs e) => Relay(InspectorActionKind.FolderTintSwatch, sender, e);
    protected void OnPickImageFrameColorPreview(object sender, MouseButtonEventArgs e) => Relay(InspectorActionKind.PickImageFrameColor, sender, e);
    protected void OnImageFrameColorSwatchClick(object sender, RoutedEventArgs e) => Relay(InspectorActionKind.ImageFrameColorSwatch, sender, e);
    protected void OnToggleAudioPlaybackClick(object sender, RoutedEventArgs e) => Relay(InspectorActionKind.ToggleAudioPlayback, sender, e);
    protected void OnStopAudioPlaybackClick(object sender, RoutedEventArgs e) => Relay(InspectorActionKind.StopAudioPlayback, sender, e);
    protected void OnToggleModelInspectionClick(object sender, RoutedEventArgs e) => Relay(InspectorActionKind.ToggleModelInspection, sender, e);
    protected void OnRefreshModelPreviewClick(object sender, RoutedEventArgs e) => Relay(InspectorActionKind.RefreshModelPreview, sender, e);
    protected void OnToggleVideoPlaybackClick(object sender, RoutedEventArgs e) => Relay(InspectorActionKind.ToggleVideoPlayback, sender, e);
    protected void OnOpenVideoSourceClick(object sender, RoutedEventArgs e) => Relay(InspectorActionKind.OpenVideoSource, sender, e);
    protected void OnCopyVideoUrlClick(object sender, RoutedEventArgs e) => Relay(InspectorActionKind.CopyVideoUrl, sender, e);
    protected void OnRefreshVideoPosterClick(object sender, RoutedEventArgs e) => Relay(InspectorActionKind.RefreshVideoPoster, sender, e);
    protected void OnPickSegmentationColorPreview(object sender, MouseButtonEventArgs e) => Relay(InspectorActionKind.PickSegmentationColor, sender, e);
    protected void OnPickFlowFillPreview(object sender, MouseButtonEventArgs e) => Relay(InspectorActionKind.PickFlowFill, sender, e);
    protected void OnPickFlowBorderPreview(object sender, MouseButtonEventArgs e) => Relay(InspectorActionKind.PickFlowBorder, sender, e);
    protected void OnPickFlowTextPreview(object sender, MouseButtonEventArgs e) => Relay(InspectorActionKind.PickFlowText, sender, e);
    protected void OnPickShapeFillPreview(object sender, MouseButtonEventArgs e) => Relay(InspectorActionKind.PickShapeFill, sender, e);
    protected void OnPickShapeBorderPreview(object sender, MouseButtonEventArgs e) => Relay(InspectorActionKind.PickShapeBorder, sender, e);
    /// <summary>
    /// The method name keeps the Colour spelling to match the dispatcher's entry for PickLinkColor,
    /// since the dispatcher looks handlers up by that string.
    /// </summary>
    protected void OnPickLinkColourPreview(object sender, MouseButtonEventArgs e) => Relay(InspectorActionKind.PickLinkColor, sender, e);
}

public partial class InspectorPanelView : UserControl
{
    public InspectorPanelView()
    {
        InitializeComponent();
        // Registered without handledEventsToo, so a request already marked handled by a nearer
        // element is not dispatched a second time here.
        AddHandler(InspectorActionRelay.RequestedEvent, (EventHandler<InspectorActionRequestedEventArgs>)OnInspectorActionRequested);
    }

    /// <summary>
    /// Exposes the XAML-named details scroll viewer to code outside the view.
    /// </summary>
    public ScrollViewer ScrollViewer => DetailsScrollViewer;

    private void OnWorkspaceSurfaceActivated(object sender, MouseButtonEventArgs e)
    {
        // Raised on the panel itself, so the handler added in the constructor receives it directly
        // without any bubbling.
        InspectorActionRelay.Raise(this, InspectorActionKind.WorkspaceSurfaceActivated, sender, e);
    }

    /// <summary>
    /// sender is the panel the handler is attached to, and Window.GetWindow finds its hosting
    /// window; when that window is not a MainWindow, the request is dropped and left unhandled.
    /// </summary>
    private static void OnInspectorActionRequested(object sender, InspectorActionRequestedEventArgs e)
    {
        if (sender is not DependencyObject origin) return;
        if (Window.GetWindow(origin) is MainWindow window)
        {
            InspectorActionDispatcher.Dispatch(window, e);
        }
    }
}
