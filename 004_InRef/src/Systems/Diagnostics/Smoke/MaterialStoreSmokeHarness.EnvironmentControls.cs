/*
 * Drives a live material preview inside a hidden, off-screen window and checks its environment,
 * lighting and shadow controls through real input, persistence, two window widths, hide and show,
 * content replacement and disposal. ValidateEnvironmentControls is the main path. It opens popups
 * through OpenMaterialPopup, which the lighting and environment wrappers call. It waits for
 * rendered viewport frames through WaitForEnvironmentFrames before it reads light state or
 * measures layout, and it checks each corner icon with ValidateMaterialPreviewActionBarIcon.
 * Preferences go to an isolated profile under the output folder, and the application's shutdown
 * mode is switched for the window's lifetime and restored in the outer finally. Settings are
 * compared by SameShowcaseSettings, which uses their normalized JSON form.
 */
using System.IO;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Windows.Media.Imaging;
using System.Windows.Input;
using System.Windows.Controls.Primitives;
using HelixToolkit.SharpDX;
using HelixToolkit.SharpDX.Model.Scene;
using HelixToolkit.Wpf.SharpDX.Model;
using System.Collections.Generic;
using System.Text.Json;
using InRef.Controls;
using InRef.Models;
using InRef.Models.AssetLibrary;
using InRef.Services;
using InRef.UI;
using InRef.ViewModels;

namespace InRef.Systems.Diagnostics.Smoke;

internal static partial class MaterialStoreSmokeHarness
{
    /// <summary>
    /// The checks run in a fixed order because later ones reuse earlier state: the scene instance,
    /// the settings snapshot taken after the control edits, the orbit toggle and the window. The
    /// anonymous result, holding flags and per-width capture records, is built only at the end of
    /// the inner try.
    /// </summary>
    private static object ValidateEnvironmentControls(LocalAssetMaterial material, string output)
    {
        // The isolated profile lives for the whole method, so the persistence read later in this
        // method loads the file from output/lighting-preferences and not from the normal profile.
        using var previewPreferences = UserPreferencesService.UseIsolatedProfileForDiagnostics(
            Path.Combine(output, "lighting-preferences"));
        // Starting from fresh default settings makes the later reset check meaningful: it compares
        // against another new MaterialShowcaseSettings.
        UserPreferencesService.Current.MaterialShowcase = new MaterialShowcaseSettings();
        var entry = new LocalAssetLibraryEntry
        {
            Kind = LocalAssetLibraryContentKind.Material,
            Material = material,
            Title = material.Title,
        };
        using var preview = new AssetLibraryMaterialPreview(entry);
        // The window sits at -20000 with no border, no activation and no taskbar entry, so it is
        // never shown to the user. Its 900 width matches the first width in the capture loop.
        var window = new Window
        {
            Content = preview,
            Width = 900,
            Height = 620,
            Left = -20000,
            Top = -20000,
            WindowStyle = WindowStyle.None,
            ShowActivated = false,
            ShowInTaskbar = false,
        };
        // Under OnExplicitShutdown, closing this temporary window cannot end the application. The
        // previous mode is restored in the outer finally.
        var lifetimeMode = Application.Current.ShutdownMode;
        Application.Current.ShutdownMode = ShutdownMode.OnExplicitShutdown;
        try
        {
            window.Show();
            window.UpdateLayout();
            WaitFor(() => preview.PreviewScene is not null, "material lighting controls");
            // At least two rendered frames must exist before the baseline light values are read,
            // so the baseline comes from a drawn scene.
            WaitForEnvironmentFrames(preview, window);
            var previewScene = preview.PreviewScene!;
            // The generation and the scene instance are kept so the test can later prove that
            // lighting edits changed the existing scene and did not rebuild it.
            var sceneGeneration = preview.SceneGeneration;
            // The key direction and red channel are baselines. Both must move once the UI edits
            // reach the renderer.
            var startingKeyDirection = previewScene.KeyLight.Direction;
            var startingKeyRed = ((LightNode)previewScene.KeyLight.SceneNode).Color.Red;
            var panel = preview.LightingButton.DropDownContent as FrameworkElement
                ?? throw new InvalidDataException("The material lighting controls are missing.");
            // Sets one visible lighting control, found by its automation id, as a user drag would.
            void prop(string name, double value) => Element<RangeBase>(panel, "AssetLibrary.Material." + name).Value = value;
            // The toolbar must hold exactly three children and exclude the orbit button, which the
            // next check pins to the bottom-right corner.
            var actionBar = preview.LightingToolbar as Grid;
            Require(actionBar?.Children is { Count: 3 } &&
                !actionBar.Children.Contains(preview.OrbitButton) &&
                preview.OrbitButton.Content is Grid &&
                preview.ShapeButton.Content is Grid &&
                preview.EnvironmentButton.Content is Grid &&
                preview.LightingButton.Content is Grid &&
                AutomationProperties.GetName(preview.OrbitButton) == "Automatic orbit" &&
                AutomationProperties.GetName(preview.ShapeButton) == "Material preview shape" &&
                AutomationProperties.GetName(preview.EnvironmentButton) == "HDRI environment" &&
                AutomationProperties.GetName(preview.LightingButton) == "Material preview lighting",
                "The material preview did not expose three top controls and a separate named orbit control.");
            Require(preview.OrbitButton.Focusable && preview.OrbitButton.IsTabStop &&
                preview.ShapeButton.Focusable &&
                preview.EnvironmentButton.Focusable && preview.LightingButton.Focusable &&
                AutomationProperties.GetAutomationId(preview.ShapeButton) == "AssetLibrary.Material.PreviewShape" &&
                preview.ShapeButton.DropDownContent is FrameworkElement &&
                preview.OrbitButton.Margin == new Thickness(0, 0, 12, 12) &&
                preview.OrbitButton.HorizontalAlignment == HorizontalAlignment.Right &&
                preview.OrbitButton.VerticalAlignment == VerticalAlignment.Bottom &&
                preview.OrbitButton.FocusVisualStyle is not null,
                "The material preview controls lost keyboard access, focus feedback, or corner placement.");
            // Opening lighting first lets the next step show that opening the environment popup
            // closes the lighting popup.
            OpenLightingPopup(preview);
            var materialEnvironmentPopup = OpenEnvironmentPopup(preview);
            Require(!preview.LightingButton.IsDropDownOpen && materialEnvironmentPopup.IsOpen &&
                preview.EnvironmentSelector.Items.Count == MaterialShowcaseEnvironment.Presets.Count,
                "Opening the environment icon did not expose presets and close lighting.");
            // A single selection must both apply the preset and close the popup.
            preview.EnvironmentSelector.SelectedValue = "overcast_soil";
            Require(!preview.EnvironmentButton.IsDropDownOpen &&
                preview.CurrentShowcaseSettings.EnvironmentId == "overcast_soil",
                "Selecting an environment did not apply it and close its popup.");
            // KeyEventArgs needs a PresentationSource. FromVisual returns null for a visual that
            // is not connected to one, so the shown window is required here.
            var keyboard = PresentationSource.FromVisual(preview.EnvironmentButton)
                ?? throw new InvalidDataException("The environment icon has no keyboard presentation source.");
            // Space is raised as PreviewKeyDown on the button itself. The 30 ms pump gives the
            // dispatcher time to open the popup before the check.
            preview.EnvironmentButton.RaiseEvent(new KeyEventArgs(Keyboard.PrimaryDevice, keyboard, Environment.TickCount, Key.Space)
            {
                RoutedEvent = Keyboard.PreviewKeyDownEvent,
            });
            Pump(TimeSpan.FromMilliseconds(30));
            Require(preview.EnvironmentButton.IsDropDownOpen,
                "Space did not open the environment icon's popup.");
            preview.EnvironmentSelector.RaiseEvent(new KeyEventArgs(Keyboard.PrimaryDevice, keyboard, Environment.TickCount, Key.Escape)
            {
                RoutedEvent = Keyboard.PreviewKeyDownEvent,
            });
            Require(!preview.EnvironmentButton.IsDropDownOpen,
                "Escape did not close the environment preset popup.");
            OpenEnvironmentPopup(preview);
            // The event is pre-marked Handled to prove that the environment popup still closes
            // when the shared popup has already handled Escape.
            preview.EnvironmentSelector.RaiseEvent(new KeyEventArgs(Keyboard.PrimaryDevice, keyboard, Environment.TickCount, Key.Escape)
            {
                RoutedEvent = Keyboard.PreviewKeyDownEvent,
                Handled = true,
            });
            Require(!preview.EnvironmentButton.IsDropDownOpen,
                "An Escape key handled by the shared popup skipped environment focus cleanup.");

            // Each value goes through RangeBase.Value, which coerces to the control's Minimum and
            // Maximum. Any clamping would make the exact comparisons in the expected-settings
            // check fail.
            prop("EnvironmentIntensity", 0.72);
            prop("EnvironmentRotation", 55);
            prop("KeyIntensity", 3.1);
            prop("KeyAzimuth", 36);
            prop("KeyElevation", 62);
            prop("ShadowOpacity", 0.56);

            // Turning the shadow off proves the viewport follows it. Turning it back on leaves
            // ShadowEnabled true in the snapshot taken next.
            var shadow = (ToggleButton)Element<CheckBox>(panel, "AssetLibrary.Material.ShadowEnabled")!;
            shadow.IsChecked = false;
            Require(!preview.CurrentShowcaseSettings.ShadowEnabled && !previewScene.Viewport.IsShadowMappingEnabled,
                "The floor shadow toggle did not update the live renderer.");
            shadow.IsChecked = true;

            // This snapshot is the reference for the persistence, orbit, hide/show and replacement
            // comparisons below.
            var expected = preview.CurrentShowcaseSettings;
            Require(expected.EnvironmentId == "overcast_soil" &&
                expected.EnvironmentIntensity == 0.72 &&
                expected.EnvironmentRotation == 55 &&
                expected.KeyIntensity == 3.1 &&
                expected.KeyAzimuth == 36 &&
                expected.KeyElevation == 62 &&
                expected.ShadowEnabled &&
                expected.ShadowOpacity == 0.56,
                "Visible environment, light and shadow controls did not update showcase settings.");
            // The red channel must move by more than 0.1. For example, a change from 1.0 to 0.85
            // passes, but a change to 0.95 does not.
            Require(previewScene.KeyLight.Direction != startingKeyDirection &&
                Math.Abs(((LightNode)previewScene.KeyLight.SceneNode).Color.Red - startingKeyRed) > 0.1 &&
                previewScene.Viewport.IsShadowMappingEnabled,
                "Lighting values changed in the UI without reaching the active light and shadow renderer.");
            // The same scene reference and generation show that no rebuild happened.
            Require(ReferenceEquals(preview.PreviewScene, previewScene) &&
                preview.SceneGeneration == sceneGeneration &&
                previewScene.ActiveMapCount == 5,
                "Editing studio lighting rebuilt the material scene or lost a texture map.");
            // A left down/up pair on the environment button, followed by a wheel event on the
            // toolbar, must not reach the orbit surface as a drag, a capture or a zoom.
            var orbitClick = new MouseButtonEventArgs(Mouse.PrimaryDevice, Environment.TickCount, MouseButton.Left)
            {
                RoutedEvent = UIElement.MouseLeftButtonDownEvent,
                Source = preview.EnvironmentButton
            };
            preview.EnvironmentButton.RaiseEvent(orbitClick);
            preview.EnvironmentButton.RaiseEvent(new MouseButtonEventArgs(
                Mouse.PrimaryDevice, Environment.TickCount, MouseButton.Left)
            {
                RoutedEvent = UIElement.MouseLeftButtonUpEvent,
                Source = preview.EnvironmentButton
            });
            // The click may have toggled the environment popup, so it is closed here and the
            // following steps start from a closed state.
            preview.EnvironmentButton.IsDropDownOpen = false;
            var scale = preview.CurrentViewScale;
            // A delta of 120 is one standard wheel notch. The scale recorded just before it must
            // remain unchanged.
            preview.LightingToolbar.RaiseEvent(new MouseWheelEventArgs(Mouse.PrimaryDevice, Environment.TickCount, 120)
            {
                RoutedEvent = UIElement.MouseWheelEvent,
                Source = preview.LightingToolbar
            });
            // One 16 ms orbit step lets any drag or zoom that the input started take effect before
            // the check runs.
            preview.AdvanceOrbit(TimeSpan.FromMilliseconds(16));
            Require(!preview.IsDragging && !preview.OrbitSurface.IsMouseCaptured && preview.CurrentViewScale == scale,
                "Interacting with lighting controls triggered viewport orbit or zoom.");

            // Persisted through the application's profile store, then reconstructed without reading UI fields.
            preview.FlushLightingPreferences();
            Require(UserPreferencesService.LastPersistenceError is null,
                "Lighting preference persistence failed.");
            // The preferences file is read straight from disk, under the materialShowcase
            // property, so the check covers what was actually written and not in-memory state.
            using var document = JsonDocument.Parse(File.ReadAllText(UserPreferencesService.PreferencesFilePath));
            var persisted = JsonSerializer.Deserialize<MaterialShowcaseSettings>(document.RootElement.GetProperty("materialShowcase"));
            Require(persisted is not null && SameShowcaseSettings(expected, persisted),
                "Saved lighting did not retain all displayed settings.");

            // Same shared surface at the approved wide and narrow actions-width popup sizes.
            var captures = new List<object>();
            // Each width is followed by a fresh frame wait, so bounds are measured after the
            // resize has rendered.
            foreach (var width in new[] { 900, 360 })
            {
                window.Width = width;
                var renderedFrames = WaitForEnvironmentFrames(preview, window);
                var toolbar = Bounds(preview.LightingToolbar, preview);
                var surface = Bounds(preview.OrbitSurface, preview);
                var controlBounds = Bounds(preview.OrbitButton, preview);
                foreach (var control in new ContentControl[] { preview.OrbitButton, preview.ShapeButton, preview.EnvironmentButton, preview.LightingButton })
                    ValidateMaterialPreviewActionBarIcon(control, preview);
                // The toolbar must sit 8 px from the top and 12 px from the right edge, and the
                // orbit button 12 px from the right and bottom edges. For a preview 900 wide,
                // toolbar.Right must fall between 887.5 and 888.5. Every trigger is 28 px wide.
                Require(toolbar.Left >= 0 && toolbar.Right <= preview.ActualWidth &&
                    toolbar.Bottom < surface.Top && Math.Abs(toolbar.Top - 8) <= 0.5 &&
                    Math.Abs(toolbar.Right - (preview.ActualWidth - 12)) <= 0.5 &&
                    toolbar.Width <= 92.5 && Math.Abs(controlBounds.Right - (preview.ActualWidth - 12)) <= 0.5 &&
                    Math.Abs(controlBounds.Bottom - (preview.ActualHeight - 12)) <= 0.5 &&
                    preview.OrbitButton.ActualWidth == 28 && preview.OrbitButton.ActualHeight == 28 &&
                    preview.ShapeButton.ActualWidth == 28 && preview.EnvironmentButton.ActualWidth == 28 &&
                    preview.LightingButton.ActualWidth == 28,
                    "The action-bar-sized material controls were not contained at their requested corners.");
                // File names carry the width, so the 900 and 360 runs do not overwrite each other.
                var previewPopupCapture = Path.Combine(output, $"material-environment-controls-{width}.png");
                CaptureElement(preview, previewPopupCapture);
                var environmentPopup = OpenEnvironmentPopup(preview);
                var environmentVisual = environmentPopup.Child as FrameworkElement
                    ?? throw new InvalidDataException("Environment popup visual is missing.");
                var environmentPopupCapture = Path.Combine(output, $"material-environment-popup-{width}.png");
                // The environment popup capture uses a 600-byte floor instead of the default 3000.
                CaptureLightingPopup(environmentVisual, environmentPopupCapture, 600);
                // Opening lighting must close the environment popup that was opened just before
                // it.
                var popup = OpenLightingPopup(preview);
                Require(!preview.EnvironmentButton.IsDropDownOpen && !environmentPopup.IsOpen,
                    "Opening lighting left the environment popup visible.");
                var visual = popup.Child as FrameworkElement
                    ?? throw new InvalidDataException("Lighting popup visual is missing.");
                // At the 360 width this is the constraint that matters: the popup must stay within
                // 290 px and narrower than the window.
                Require(visual.ActualWidth <= 290 && visual.ActualWidth < window.ActualWidth,
                    "The lighting popup did not remain compact at a narrow width.");
                var lightingPopupCapture = Path.Combine(output, $"material-lighting-popup-{width}.png");
                CaptureLightingPopup(visual, lightingPopupCapture);
                captures.Add(new
                {
                    Width = width,
                    Frames = renderedFrames,
                    ToolbarWidth = toolbar.Width,
                    ToolbarTop = toolbar.Top,
                    ToolbarRight = toolbar.Right,
                    OrbitBounds = controlBounds,
                    PopupWidth = visual.ActualWidth,
                    PreviewPopupCapture = previewPopupCapture,
                    LightingPopupCapture = lightingPopupCapture,
                    EnvironmentPopupCapture = environmentPopupCapture,
                });
                // The popup is closed so the next iteration, and the orbit check after the loop,
                // start with no popup open.
                preview.LightingButton.IsDropDownOpen = false;
            }

            // Synchronous view/lifecycle changes share the same persistence truth without a list fixture.
            preview.OrbitButton.IsChecked = false;
            Require(SameShowcaseSettings(expected, preview.CurrentShowcaseSettings),
                "Orbit toggling changed persisted lighting settings.");

            // Hiding the window must close the open popup and release the scene. The 25 ms pump
            // lets that teardown run.
            var popupBeforeHide = OpenEnvironmentPopup(preview);
            window.Hide();
            Pump(TimeSpan.FromMilliseconds(25));
            Require(!preview.LightingButton.IsDropDownOpen && !preview.EnvironmentButton.IsDropDownOpen &&
                !popupBeforeHide.IsOpen && preview.PreviewScene is null,
                "Hiding the preview left its lighting popup or renderer alive.");
            // Showing the window again must build a new scene that keeps the same settings
            // snapshot.
            window.Show();
            window.UpdateLayout();
            WaitFor(() => preview.PreviewScene is not null, "material lighting after reshow");
            WaitForEnvironmentFrames(preview, window);
            Require(SameShowcaseSettings(expected, preview.CurrentShowcaseSettings),
                "Hide/show reset the material's lighting preferences.");

            // Replacing the content exercises the same asynchronous lifecycle outside a visibility toggle.
            AssetLibraryMaterialPreview? replacement = null;
            // The replacement is declared outside this try so its finally can dispose it when a
            // check fails before the explicit Dispose call.
            try
            {
                // The same library entry is used, so any difference from expected comes from the
                // preview's lifecycle and not from the material.
                replacement = new AssetLibraryMaterialPreview(entry);
                window.Content = replacement;
                window.UpdateLayout();
                WaitFor(() => replacement.PreviewScene is not null, "replacement material lighting");
                WaitForEnvironmentFrames(replacement, window);
                Require(SameShowcaseSettings(expected, replacement.CurrentShowcaseSettings) &&
                    replacement.IsAutoOrbitEnabled == false &&
                    replacement.OrbitButton.IsChecked == false,
                    "Selecting another material reset lighting or the session's orbit toggle.");

                var replacementScene = replacement.PreviewScene!;
                var replacementLighting = replacement.LightingButton.DropDownContent as FrameworkElement
                    ?? throw new InvalidDataException("The replacement material lighting controls are missing.");
                var reset = Element<Button>(replacementLighting, "AssetLibrary.Material.ResetLighting")!;
                // Click is raised directly as a routed event and must restore the defaults without
                // replacing the scene.
                reset.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
                Require(SameShowcaseSettings(new MaterialShowcaseSettings(), replacement.CurrentShowcaseSettings) &&
                    ReferenceEquals(replacementScene, replacement.PreviewScene),
                    "Reset lighting did not restore defaults on the same scene.");
                // Orbit is turned on and a popup is opened so that disposal has a running orbit
                // and an open popup to shut down.
                replacement.SetAutoOrbitEnabled(true);
                var gapPopup = OpenLightingPopup(replacement);
                replacement.Dispose();
                Require(!gapPopup.IsOpen && !replacement.LightingButton.IsDropDownOpen &&
                    replacement.PreviewScene is null && !replacement.IsOrbitRunning,
                    "Disposing a material retained its lighting popup or live renderer.");
                return new
                {
                    ActionBar = true,
                    KeyboardAccess = true,
                    EnvironmentPresets = true,
                    EnvironmentSelection = true,
                    KeyboardPopup = true,
                    ShadowToggle = true,
                    ShowcaseSettings = true,
                    LiveRenderer = true,
                    SceneRetained = true,
                    InputIsolated = true,
                    Persisted = true,
                    HideShow = true,
                    Disposal = true,
                    Captures = captures,
                };
            }
            finally
            {
                replacement?.Dispose();
            }
        }
        finally
        {
            // Automatic orbit is turned back on because the test left it off and that state
            // carries across previews.
            preview.SetAutoOrbitEnabled(true);
            // The content is detached before Close, so the preview is no longer the window's
            // content when the window shuts down.
            window.Content = null;
            window.Close();
            Application.Current.ShutdownMode = lifetimeMode;
        }
    }

    /// <summary>
    /// Each trigger must contain one 16 px clipping Grid holding a 22 px Viewbox around a
    /// TintedIcon. None of these are hit-testable, so pointer input lands on the trigger itself.
    /// </summary>
    private static void ValidateMaterialPreviewActionBarIcon(ContentControl control, Visual ancestor)
    {
        var background = control.Content as Grid;
        var iconFrame = background?.Children.Count == 1 ? background.Children[0] as Viewbox : null;
        var icon = iconFrame?.Child as TintedIcon;
        Require(background is not null && background.Children.Count == 1 && background.ClipToBounds &&
            iconFrame is not null && icon is not null && !background.IsHitTestVisible &&
            !iconFrame.IsHitTestVisible && !icon.IsHitTestVisible &&
            Math.Abs(background.ActualWidth - 16) <= 0.01 &&
            Math.Abs(background.ActualHeight - 16) <= 0.01 &&
            Math.Abs(iconFrame.ActualWidth - 22) <= 0.01 &&
            Math.Abs(iconFrame.ActualHeight - 22) <= 0.01,
            "A material preview trigger did not use the shared action-bar icon frame and artwork size.");
        var controlBounds = Bounds(control, ancestor);
        var innerBounds = Bounds(background, ancestor);
        // The centres are compared on both axes. A 28 px trigger at left 0 has its centre at 14,
        // and a 16 px grid at left 6 also centres at 14, giving a difference of 0.
        Require(Math.Abs(controlBounds.Left + controlBounds.Width * 0.5 - innerBounds.Left - innerBounds.Width * 0.5) <= 0.5 &&
            Math.Abs(controlBounds.Top + controlBounds.Height * 0.5 - innerBounds.Top - innerBounds.Height * 0.5) <= 0.5,
            "A material preview action-bar icon was not centered in its trigger.");
    }

    /// <summary>
    /// Both sides are normalized before serialization, and since they are the same type the
    /// property order matches, so equal strings mean equal settings.
    /// </summary>
    private static bool SameShowcaseSettings(MaterialShowcaseSettings left, MaterialShowcaseSettings right) =>
        JsonSerializer.Serialize(left.Normalize()) == JsonSerializer.Serialize(right.Normalize());

    /// <summary>
    /// The return value is the number of frames rendered during the wait, and it is recorded in the
    /// capture results.
    /// </summary>
    private static int WaitForEnvironmentFrames(AssetLibraryMaterialPreview preview, Window host)
    {
        var viewport = preview.PreviewScene?.Viewport
            ?? throw new InvalidDataException("The material viewport has not been created.");
        var frames = 0;
        // Increments use Interlocked and reads use Volatile, so the count stays consistent if
        // OnRendered is raised off the dispatcher thread.
        void OnRendered(object? sender, EventArgs e) => Interlocked.Increment(ref frames);
        viewport.OnRendered += OnRendered;
        try
        {
            // Three rounds of layout, render invalidation and a 30 ms pump push frames through
            // before the wait for at least two frames.
            for (var attempt = 0; attempt < 3; attempt++)
            {
                host.UpdateLayout();
                viewport.InvalidateRender();
                Pump(TimeSpan.FromMilliseconds(30));
            }

            WaitFor(() => Volatile.Read(ref frames) >= 2, "two rendered material environment frames");
            // Async composition should have submitted its alternate frame first;
            // synchronous Viewport3DX rendering fires OnRendered from the same
            // statement. Give asynchronous compositor present its post-frame
            // geometry breathing room instead of measuring that transient.
            Pump(TimeSpan.FromMilliseconds(40));
            host.UpdateLayout();
            return Volatile.Read(ref frames);
        }
        finally
        {
            // Unsubscribing in finally stops the handler from touching the local counter once the
            // method returns, including after a failed wait.
            viewport.OnRendered -= OnRendered;
        }
    }

    private static Popup OpenLightingPopup(AssetLibraryMaterialPreview preview) =>
        OpenMaterialPopup(preview.LightingButton, "Lighting");

    private static Popup OpenEnvironmentPopup(AssetLibraryMaterialPreview preview) =>
        OpenMaterialPopup(preview.EnvironmentButton, "Environment");

    /// <summary>
    /// The popup sits two template levels deep: the button's PART_Popup is an EditorPopupSurface,
    /// and that surface's own PART_Popup is the Popup. ApplyTemplate is called on each before
    /// FindName so that the parts exist.
    /// </summary>
    private static Popup OpenMaterialPopup(EditorDropDownButton button, string name)
    {
        button.IsDropDownOpen = true;
        button.ApplyTemplate();
        var surface = button.Template.FindName("PART_Popup", button) as EditorPopupSurface
            ?? throw new InvalidDataException($"{name} must use the shared editor popup surface.");
        surface.ApplyTemplate();
        var popup = surface.Template.FindName("PART_Popup", surface) as Popup
            ?? throw new InvalidDataException("Lighting popup HWND is missing.");

        // The method waits until every layer is open and the content is visible, updates the
        // content's layout, and then checks the same condition again.
        WaitFor(() => button.IsDropDownOpen && surface.IsOpen && popup.IsOpen &&
            popup.Child is { IsVisible: true },
            name + " native popup opening");
        if (popup.Child is FrameworkElement content)
            content.UpdateLayout();
        Require(button.IsDropDownOpen && surface.IsOpen &&
            popup.IsOpen && popup.Child is { IsVisible: true },
            name + " did not open through the shared native popup.");
        return popup;
    }

    /// <summary>
    /// At 96 DPI, one bitmap pixel equals one device-independent unit. Sizes are rounded up, so an
    /// actual width of 289.4 gives 290 pixels. The saved file must exceed minimumBytes.
    /// </summary>
    private static void CaptureLightingPopup(FrameworkElement visual, string path, int minimumBytes = 3000)
    {
        visual.UpdateLayout();
        var bitmap = new RenderTargetBitmap(
            (int)Math.Ceiling(visual.ActualWidth), (int)Math.Ceiling(visual.ActualHeight), 96, 96,
            PixelFormats.Pbgra32);
        bitmap.Render(visual);
        SaveBitmap(bitmap, path);
        Require(new FileInfo(path).Length > minimumBytes,
            "The material popup capture is unexpectedly empty.");
    }
}
