/*
 * Runs a visual smoke check of the editor's main window when its command-line switch is present,
 * writing PNG snapshots and failing on the first broken expectation. TryRunFromArgs opens the
 * window off screen and checks that inline board-tab renaming stays unboxed, takes focus and
 * commits on focus loss. It then renders each named menu, plus the Open Recent and Video submenus
 * when they have children, and checks that their icons are tinted raster masks. Every check goes
 * through Require, whose exception the catch block turns into exit code 1. FindDescendants walks
 * the live visual tree for all of these lookups.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using InRef.Services;

namespace InRef.Systems.Diagnostics.Smoke;

public static class EditorMenuVisualSmokeHarness
{
    /// <summary>
    /// Compared case-insensitively against every argument, so the switch can appear anywhere in the
    /// list.
    /// </summary>
    public const string CommandLineSwitch = "--editor-menu-visual-smoke";

    /// <summary>
    /// Returns false only when the switch is absent, so the caller can carry on with normal
    /// startup. Otherwise it returns true, with exitCode 0 on a pass and 1 on any exception.
    /// </summary>
    public static bool TryRunFromArgs(string[] args, out int exitCode)
    {
        exitCode = 0;
        // A null args becomes an empty array, giving index -1 and an early false, so the args!
        // below is reached only for a non-null array.
        var switchIndex = Array.FindIndex(
            args ?? [],
            arg => string.Equals(arg, CommandLineSwitch, StringComparison.OrdinalIgnoreCase));
        if (switchIndex < 0)
            return false;

        try
        {
            // The argument after the switch is the output directory unless it is missing or starts
            // with "--". For example, "--editor-menu-visual-smoke out" uses the full path of out,
            // while "--editor-menu-visual-smoke --other" falls back to the diagnostics default.
            var outputDirectory = switchIndex + 1 < args!.Length && !args[switchIndex + 1].StartsWith("--", StringComparison.Ordinal)
                ? Path.GetFullPath(args[switchIndex + 1])
                : GeneratedArtifactPaths.Diagnostics("editor-menu-visual-smoke");
            Directory.CreateDirectory(outputDirectory);

            // The window is positioned at -10000,-10000 and kept out of the taskbar so it can be
            // shown and laid out without appearing on screen.
            var window = new MainWindow(suppressUserWorkspaceState: true)
            {
                Width = 1500,
                Height = 920,
                Left = -10000,
                Top = -10000,
                ShowInTaskbar = false
            };
            window.Show();
            var contentRoot = window.Content as FrameworkElement
                ?? throw new InvalidOperationException("MainWindow has no renderable root.");
            // Layout is forced at the window's own size so the visual tree is realized before any
            // descendant searches below.
            contentRoot.Measure(new System.Windows.Size(1500, 920));
            contentRoot.Arrange(new Rect(0, 0, 1500, 920));
            contentRoot.UpdateLayout();

            var viewModel = window.DataContext as InRef.ViewModels.MainViewModel
                ?? throw new InvalidOperationException("MainWindow has no editor view model.");
            var boardTab = viewModel.ActiveBoardTab
                ?? throw new InvalidOperationException("MainWindow has no active board tab.");
            boardTab.BeginRename();
            // Invoking an empty delegate at ApplicationIdle blocks until higher-priority work
            // queued by BeginRename has run, such as layout and focus changes.
            contentRoot.Dispatcher.Invoke(static () =>
            {
            }, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
            contentRoot.UpdateLayout();
            // Single throws when zero or several text boxes match, so a missing or duplicated
            // rename box also fails the smoke.
            var inlineRename = FindDescendants<TextBox>(contentRoot)
                .Single(textBox =>
                    System.Windows.Automation.AutomationProperties.GetAutomationId(textBox) == "BoardTabInlineRename" &&
                    ReferenceEquals(textBox.DataContext, boardTab));
            Require(inlineRename.Visibility == Visibility.Visible,
                "Board rename did not remain on the top board-tab title.");
            Require(inlineRename.IsKeyboardFocused,
                "Board rename did not place keyboard focus on the top board-tab title.");
            // The background must be a SolidColorBrush with alpha 0. Any other brush type fails,
            // even one that is transparent.
            Require(
                inlineRename.BorderThickness == new Thickness(0) &&
                inlineRename.Padding == new Thickness(0) &&
                inlineRename.Background is System.Windows.Media.SolidColorBrush background &&
                background.Color.A == 0,
                "Board rename regressed to a visibly boxed editor.");
            // RenderElement sizes from ActualWidth and ActualHeight, so this snapshot depends on
            // the layout pass just completed.
            RenderElement(
                window.FindName("DocumentTabsHost") as FrameworkElement
                    ?? throw new InvalidOperationException("MainWindow has no document-tab surface."),
                Path.Combine(outputDirectory, "board-tab-inline-rename.png"));
            var originalTitle = boardTab.Title;
            inlineRename.Text = "Board Inline Rename Smoke";
            // Pushes the typed text to the source explicitly, whatever UpdateSourceTrigger the
            // binding uses.
            inlineRename.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
            // Clearing focus is what must end the rename. The idle drain that follows lets
            // focus-loss handlers run before the commit is checked.
            System.Windows.Input.Keyboard.ClearFocus();
            contentRoot.Dispatcher.Invoke(static () =>
            {
            }, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
            Require(!boardTab.IsRenaming && boardTab.Title == "Board Inline Rename Smoke",
                "Focus transfer did not commit the text typed into the top board-tab title.");
            // Puts the saved title back after the commit test.
            boardTab.Title = originalTitle;

            // Only drop-down buttons bound to a menu group view model count as top-level menus.
            var menuButtons = FindDescendants<InRef.Controls.EditorDropDownButton>(contentRoot)
                .Where(static button => button.DataContext is InRef.ViewModels.EditorMenuGroupViewModel)
                .ToArray();
            foreach (var title in new[] { "File", "Edit", "Add", "Object", "View", "Assets", "Bridge", "Window", "Help" })
            {
                // Each title must match exactly one button. SingleOrDefault throws on duplicates,
                // and a null result throws the named error.
                var button = menuButtons.SingleOrDefault(candidate =>
                    candidate.DataContext is InRef.ViewModels.EditorMenuGroupViewModel menu && menu.Title == title)
                    ?? throw new InvalidOperationException($"Could not find the {title} menu button.");
                var content = button.DropDownContent as FrameworkElement
                    ?? throw new InvalidOperationException($"The {title} menu has no renderable content.");
                // The content is given the button's DataContext so its bindings resolve against
                // the menu group before it is measured and rendered.
                content.DataContext = button.DataContext;
                RenderMenu(content, Path.Combine(outputDirectory, $"menu-{title.ToLowerInvariant()}.png"));
                ValidateRasterIconFamily(content, title);

                if (title == "File" && button.DataContext is InRef.ViewModels.EditorMenuGroupViewModel fileGroup)
                {
                    // Single fails the run if the File group lacks file.recent. The submenu
                    // snapshot, however, is skipped without error when the item has no children or
                    // no popup surface content is found.
                    var openRecent = fileGroup.Items.Single(item => item.Id == "file.recent");
                    var submenuSurface = FindDescendants<InRef.Controls.EditorPopupSurface>(content)
                        .SingleOrDefault(surface => surface.DataContext is InRef.ViewModels.EditorMenuItemViewModel item && item.Id == "file.recent");
                    if (openRecent.HasChildren && submenuSurface?.Content is FrameworkElement recentContent)
                    {
                        recentContent.DataContext = openRecent;
                        RenderMenu(recentContent, Path.Combine(outputDirectory, "menu-file-open-recent.png"));
                        ValidateRasterIconFamily(recentContent, "File/Open Recent");
                    }
                }

                if (title == "Add" && button.DataContext is InRef.ViewModels.EditorMenuGroupViewModel addGroup)
                {
                    // Uses the same pattern as Open Recent: insert.video must exist, but its
                    // submenu is rendered only if it has children and a surface.
                    var video = addGroup.Items.Single(item => item.Id == "insert.video");
                    var submenuSurface = FindDescendants<InRef.Controls.EditorPopupSurface>(content)
                        .SingleOrDefault(surface => surface.DataContext is InRef.ViewModels.EditorMenuItemViewModel item && item.Id == "insert.video");
                    if (video.HasChildren && submenuSurface?.Content is FrameworkElement videoContent)
                    {
                        videoContent.DataContext = video;
                        RenderMenu(videoContent, Path.Combine(outputDirectory, "menu-add-video.png"));
                        ValidateRasterIconFamily(videoContent, "Add/Video");
                    }
                }
            }

            window.Close();
            Console.WriteLine($"EDITOR MENU VISUAL SMOKE PASSED: {outputDirectory}");
        }
        catch (Exception error)
        {
            // Writes the whole exception, including its stack trace, to standard error.
            Console.Error.WriteLine($"EDITOR MENU VISUAL SMOKE FAILED: {error}");
            exitCode = 1;
        }

        return true;
    }

    /// <summary>
    /// Lays the content out 288 wide at offset 6 inside a 300-wide canvas, adding 12 to the height
    /// for 6-unit margins top and bottom. For example, a desired height of 240.3 ceils to 241,
    /// giving a 253-pixel canvas.
    /// </summary>
    private static void RenderMenu(FrameworkElement content, string outputPath)
    {
        content.Measure(new System.Windows.Size(288, 900));
        var height = Math.Max(1, (int)Math.Ceiling(content.DesiredSize.Height));
        content.Arrange(new Rect(6, 6, 288, height));
        content.UpdateLayout();

        const int width = 300;
        var canvasHeight = height + 12;
        // Theme brushes are looked up by key, with fixed grays used when a key is not found.
        var panel = Application.Current.TryFindResource("Brush.PanelBg2") as System.Windows.Media.Brush
                    ?? System.Windows.Media.Brushes.DimGray;
        var border = Application.Current.TryFindResource("Brush.BorderSoft") as System.Windows.Media.Brush
                     ?? System.Windows.Media.Brushes.Gray;
        var visual = new System.Windows.Media.DrawingVisual();
        using (var context = visual.RenderOpen())
        {
            // The half-unit offset and the 1-less size keep the 1-unit pen inside the canvas
            // bounds.
            context.DrawRoundedRectangle(panel, new System.Windows.Media.Pen(border, 1), new Rect(0.5, 0.5, width - 1, canvasHeight - 1), 7, 7);
            // A VisualBrush paints the laid-out content into the same rectangle it was arranged
            // in.
            context.DrawRectangle(new System.Windows.Media.VisualBrush(content), null, new Rect(6, 6, 288, height));
        }

        // At 96 DPI, pixel dimensions equal device-independent units.
        var bitmap = new System.Windows.Media.Imaging.RenderTargetBitmap(width, canvasHeight, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
        bitmap.Render(visual);
        var encoder = new System.Windows.Media.Imaging.PngBitmapEncoder();
        encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(bitmap));
        using var stream = File.Create(outputPath);
        encoder.Save(stream);
    }

    /// <summary>
    /// Every menu must contain no Image and no Path, and at least one TintedIcon. Each icon needs a
    /// non-empty bitmap with some pixel of nonzero alpha, plus a tint or foreground value.
    /// </summary>
    private static void ValidateRasterIconFamily(FrameworkElement content, string menuTitle)
    {
        var images = FindDescendants<System.Windows.Controls.Image>(content).ToArray();
        Require(images.Length == 0,
            $"The {menuTitle} menu reintroduced an untinted bitmap action icon.");
        var paths = FindDescendants<System.Windows.Shapes.Path>(content).ToArray();
        Require(paths.Length == 0,
            $"The {menuTitle} menu reintroduced {paths.Length} vector action icons.");

        var icons = FindDescendants<InRef.UI.TintedIcon>(content).ToArray();
        Require(icons.Length > 0, $"The {menuTitle} menu did not render any generated raster action icons.");
        foreach (var icon in icons)
        {
            var bitmap = icon.Source as System.Windows.Media.Imaging.BitmapSource;
            Require(bitmap != null && bitmap.PixelWidth > 0 && bitmap.PixelHeight > 0,
                $"The {menuTitle} menu contains an action icon without a generated bitmap mask.");
            if (bitmap is null)
                continue;

            // Pixels are read as 4 bytes each, with byte 3 of each treated as alpha. A 16x16 icon
            // gives a stride of 64 and a 1024-byte buffer, and alpha is checked at indexes 3, 7,
            // and so on up to 1023.
            var stride = bitmap.PixelWidth * 4;
            var pixels = new byte[stride * bitmap.PixelHeight];
            bitmap.CopyPixels(pixels, stride, 0);
            var hasVisibleMask = Enumerable.Range(0, bitmap.PixelWidth * bitmap.PixelHeight)
                .Any(index => pixels[index * 4 + 3] > 0);
            Require(hasVisibleMask, $"The {menuTitle} menu contains an empty raster action mask.");
            // Passes if either the icon's Tint or its Foreground value is non-null.
            Require((icon.Tint ?? icon.GetValue(System.Windows.Documents.TextElement.ForegroundProperty)) is not null,
                $"The {menuTitle} menu contains an action icon without a live theme tint.");
        }
    }

    /// <summary>
    /// Snapshots the element at its current actual size, clamped to at least 1x1.
    /// </summary>
    private static void RenderElement(FrameworkElement element, string outputPath)
    {
        var width = Math.Max(1, (int)Math.Ceiling(element.ActualWidth));
        var height = Math.Max(1, (int)Math.Ceiling(element.ActualHeight));
        var bitmap = new System.Windows.Media.Imaging.RenderTargetBitmap(
            width, height, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
        bitmap.Render(element);
        var encoder = new System.Windows.Media.Imaging.PngBitmapEncoder();
        encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(bitmap));
        using var stream = File.Create(outputPath);
        encoder.Save(stream);
    }

    /// <summary>
    /// Performs a lazy, depth-first, pre-order walk. A match's own children are still searched, so
    /// nested matches are all yielded.
    /// </summary>
    private static IEnumerable<T> FindDescendants<T>(DependencyObject root)
        where T : DependencyObject
    {
        for (var index = 0; index < System.Windows.Media.VisualTreeHelper.GetChildrenCount(root); index++)
        {
            var child = System.Windows.Media.VisualTreeHelper.GetChild(root, index);
            if (child is T typed)
                yield return typed;
            foreach (var descendant in FindDescendants<T>(child))
                yield return descendant;
        }
    }

    /// <summary>
    /// The InvalidOperationException thrown here is caught in TryRunFromArgs and reported as a
    /// failed smoke.
    /// </summary>
    private static void Require(bool condition, string message)
    {
        if (!condition)
            throw new InvalidOperationException(message);
    }
}
