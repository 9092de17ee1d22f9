/*
 * Drives the real asset library window's product page offscreen for every bundled material fixture
 * and checks its layout, badges, metadata, backdrop and teardown, saving PNG captures along the
 * way. ValidateProductPage moves the window's content into a hidden host window. It then selects
 * each material in turn and measures the page at two sizes, collecting anonymous observation
 * objects. The helpers walk the visual tree by automation id, measure bounds relative to an
 * ancestor, pump the dispatcher so layout and rendering can run, and turn every failed check into
 * an InvalidDataException. The code dereferences Application.Current and pushes dispatcher frames,
 * so it needs a running WPF application on its dispatcher thread.
 */
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using InRef.Controls;
using InRef.Models.AssetLibrary;
using InRef.Services.AssetLibrary;
using InRef.ViewModels.AssetLibrary;
using InRef.Windows;

namespace InRef.Systems.Diagnostics.Smoke;

internal static partial class MaterialStoreSmokeHarness
{
    /// <summary>
    /// Returns one pack observation followed by one observation per material per size, so a
    /// catalogue of n materials yields 1 + 2n entries. Any failed check throws instead of returning
    /// partial results.
    /// </summary>
    private static object[] ValidateProductPage(string output)
    {
        // The library root sits under the caller's output folder; CreateDirectory does nothing if
        // the folder already exists.
        var root = Path.Combine(output, "product-page-library");
        Directory.CreateDirectory(root);
        var window = new LocalAssetLibraryWindow(root)
        {
            ShowActivated = false,
            ShowInTaskbar = false
        };
        // The content is detached rather than copied, so the checks and screenshots below exercise
        // the same element tree the window would show.
        var content = window.Content as FrameworkElement
                      ?? throw new InvalidDataException("Vault content is missing.");
        // The Material Matrix hosts this real window content instead of
        // duplicating its catalogue/detail controls for the smoke assertions.
        window.Content = null;
        // Host both the content and the window's resource scope before
        // measuring the real product page.
        var host = new Grid
        {
            DataContext = window.ViewModel,
            Background = new SolidColorBrush(Color.FromRgb(20, 22, 27))
        };
        // Merging the window's resources keeps resource lookups from the moved content resolving
        // once it no longer sits inside the window.
        host.Resources.MergedDictionaries.Add(window.Resources);
        host.Children.Add(content);
        // Placed far off-screen and borderless so it renders and lays out without appearing to the
        // user; the starting size matches the first, wide state.
        var rendering = new Window
        {
            Content = host,
            Width = 1220,
            Height = 1150,
            Left = -20000,
            Top = -20000,
            WindowStyle = WindowStyle.None,
            ShowActivated = false,
            ShowInTaskbar = false
        };
        // Closing the temporary windows must not end the application; the previous mode is
        // restored in the finally block.
        var previousShutdownMode = Application.Current.ShutdownMode;
        Application.Current.ShutdownMode = ShutdownMode.OnExplicitShutdown;
        var observations = new List<object>();
        try
        {
            // materials[0] throws if the catalogue yields no materials, which happens when the
            // bundled id list is also empty.
            var materials = ReadMaterialCatalogFixtures();
            var firstMaterial = materials[0];
            // A synthetic pack entry built from the first material's pack and provider, with
            // ItemCount set to the number of materials in the fixture list.
            var firstPack = new LocalAssetLibraryEntry
            {
                Kind = LocalAssetLibraryContentKind.AssetPack,
                AssetId = firstMaterial.PackId,
                PackId = firstMaterial.PackId,
                ProviderId = firstMaterial.ProviderId,
                ItemCount = materials.Length
            };
            var packMetadata = LocalAssetFeatureBadgeBuilder.DescribePack(firstPack, materials);
            var packBadges = LocalAssetFeatureBadgeBuilder.Build(firstPack, null, materials);
            var packBadgeTexts = packBadges.Select(static badge => badge.Label).ToArray();
            // The pack must aggregate its members' actual data: one 2048 px resolution, TGA as the
            // only format, and an Upscaled badge but no High Res badge.
            Require(packMetadata.HasCompleteMembers
                    && packMetadata.TypeLabel == "Material Pack"
                    && packMetadata.Resolution == "2048 × 2048 px"
                    && packMetadata.Formats == "TGA"
                    && packBadgeTexts.Contains("2K")
                    && packBadgeTexts.Contains("TGA")
                    && packBadgeTexts.Contains("Upscaled")
                    && !packBadgeTexts.Contains("High Res"),
                    "The starter pack did not aggregate actual material map formats, dimensions and source provenance.");
            observations.Add(new { Pack = packMetadata, Badges = packBadgeTexts });
            // The host window is shown only after the pack-level checks pass.
            rendering.Show();
            foreach (var material in materials)
            {
                // Selecting the entry first means the private ShowProductPage method opens the
                // page for this material.
                window.ViewModel.SelectedEntry = material;
                InvokeWindow(window, "ShowProductPage");
                // Verify the wide landscape state and the narrow portrait
                // phone-width state.
                foreach (var (width, height) in new[] { (1220, 1150), (560, 1080) })
                {
                    rendering.Width = width;
                    rendering.Height = height;
                    // Three layout passes, each followed by a 30 ms pump, give deferred bindings
                    // and the resize time to settle before anything is measured.
                    for (var pass = 0; pass < 3; pass++)
                    {
                        rendering.UpdateLayout();
                        Pump(TimeSpan.FromMilliseconds(30));
                    }

                    var page = Element<FrameworkElement>(host, "AssetLibrary.ProductPage");
                    var scroll = Element<ScrollViewer>(page, "AssetLibrary.ProductPageScroll");
                    // Scrolling to the top makes the bounds and the first capture start from the
                    // page's top edge, even after the previous iteration scrolled to the end.
                    scroll.ScrollToTop();
                    rendering.UpdateLayout();
                    var preview = Element<FrameworkElement>(page, "AssetLibrary.ProductPreview");
                    var hero = Element<AssetLibraryDetailContent>(preview, "AssetLibrary.Material.Hero");
                    // The 3D preview arrives asynchronously, so this polls for up to 8 seconds
                    // until the hero holds a preview with a scene.
                    WaitFor(() => hero.Content is AssetLibraryMaterialPreview { PreviewScene: not null },
                        "material hero in the real Vault product page");
                    var modelPreview = (AssetLibraryMaterialPreview)hero.Content!;
                    var information = Element<FrameworkElement>(page, "AssetLibrary.Material.Details");
                    var description = Element<FrameworkElement>(page, "AssetLibrary.ProductDescription");
                    var heroBounds = Bounds(preview, page);
                    var viewerBounds = Bounds(hero, page);
                    var informationBounds = Bounds(information, page);
                    var descriptionBounds = Bounds(description, page);
                    // The hero must span the stage's width and sit 44 px short of its height,
                    // which leaves room for the title band. For example, a 464 px stage needs a
                    // hero of 420 px, give or take 1 px.
                    Require(preview.ActualHeight >= 420 && hero.ActualHeight >= 375
                            && Math.Abs(hero.ActualWidth - preview.ActualWidth) <= 1
                            && Math.Abs(hero.ActualHeight - (preview.ActualHeight - 44)) <= 1,
                        "The material hero did not fill its larger primary stage below the title band.");
                    // The viewer's top must start exactly 44 px below the stage top and stay
                    // inside the stage bottom, each within 1 px.
                    Require(Math.Abs(viewerBounds.Top - heroBounds.Top - 44) <= 1
                            && viewerBounds.Bottom <= heroBounds.Bottom + 1,
                        "The live material viewer overlapped the reserved product title or escaped its stage.");
                    // Information must lie below both the hero and the description, and must not
                    // be a visual descendant of the hero.
                    Require(informationBounds.Top >= heroBounds.Bottom
                            && informationBounds.Top >= descriptionBounds.Bottom
                            && !Descendants(hero).Contains(information),
                        "Material information remained in the hero instead of below product metadata.");
                    Require(Descendants(page).OfType<AssetLibraryMaterialPreview>().Count() == 1,
                        "The product page allocated duplicate 3D material previews.");
                    // Single throws its own exception if zero or several elements are named
                    // ProductPreviewCanvas; exactly one is expected, and it must be collapsed.
                    Require(((UIElement)Descendants(preview).OfType<FrameworkElement>().Single(static element =>
                                element.Name == "ProductPreviewCanvas")).Visibility
                            == Visibility.Collapsed,
                        "The flat purchase image still occupies the material stage.");
                    // The scene's active map count must match the count expected for this asset
                    // id, and the orbit animation must be running.
                    Require(modelPreview.PreviewScene!.ActiveMapCount == ExpectedMapCount(material.AssetId)
                            && modelPreview.IsOrbitRunning,
                        "The product hero did not use the live animated validated-map renderer.");
                    AssertNoMaterialEditingControls(hero);
                    AssertNoMaterialEditingControls(information);
                    ValidateMaterialBackdrop(modelPreview);
                    var metadata = ValidateMaterialMetadata(page, material, window.ViewModel.SelectedFeatureBadges);
                    // A scrollable width of at most 1 px means the scroll viewer has no horizontal
                    // overflow at this size.
                    Require(scroll.ScrollableWidth <= 1 && heroBounds.Width <= page.ActualWidth + 1,
                        "The material product page introduced horizontal overflow.");
                    // File names combine the suffix and the width; for example, castle stone at
                    // 560 px becomes material-product-page-stone-560.png.
                    var captureSuffix = ProductCaptureSuffix(material.AssetId);
                    var productPath = Path.Combine(output, $"material-product-page{captureSuffix}-{width}.png");
                    CaptureElement(host, productPath);
                    // The second capture is taken after scrolling to the end, so it shows the
                    // lower information section.
                    scroll.ScrollToEnd();
                    rendering.UpdateLayout();
                    Pump(TimeSpan.FromMilliseconds(40));
                    var informationPath = Path.Combine(output, $"material-product-information{captureSuffix}-{width}.png");
                    CaptureElement(host, informationPath);
                    observations.Add(new
                    {
                        Asset = material.AssetId,
                        Width = width,
                        Height = height,
                        PreviewHeight = preview.ActualHeight,
                        ViewerHeight = hero.ActualHeight,
                        ViewerTop = viewerBounds.Top,
                        ViewerBottom = viewerBounds.Bottom,
                        InformationTop = informationBounds.Top,
                        DescriptionBottom = descriptionBounds.Bottom,
                        LiveMaterialViewport = true,
                        FlatImageDecorative = true,
                        MaterialChromeRemoved = true,
                        Metadata = metadata,
                        ProductCapture = productPath,
                        InformationCapture = informationPath
                    });
                }
            }
            // After the loops this hero belongs to the last material at the narrow size; its
            // preview is kept so that it can be checked once it is detached.
            var previewContent = Element<AssetLibraryDetailContent>(host, "AssetLibrary.Material.Hero");
            var hiddenPreview = (AssetLibraryMaterialPreview)previewContent.Content!;
            // Hiding the page must clear the hero content, drop the preview scene and stop the
            // orbit animation.
            InvokeWindow(window, "HideProductPage");
            Pump(TimeSpan.FromMilliseconds(40));
            Require(previewContent.Content is null
                    && hiddenPreview.PreviewScene is null
                    && !hiddenPreview.IsOrbitRunning,
                "Leaving the product page retained the material renderer or animation.");
            return observations.ToArray();
        }
        finally
        {
            // Detaching the host before closing and disposing the hosted session releases the page
            // even when a check failed; the shutdown mode is restored last.
            rendering.Content = null;
            rendering.Close();
            window.DisposeHostedSession();
            window.Close();
            Application.Current.ShutdownMode = previousShutdownMode;
        }
    }

    /// <summary>
    /// Reads the bundled catalogue from the application's base directory and converts its material
    /// items into entries. It fails if the items and the bundled material id list do not describe
    /// the same set.
    /// </summary>
    private static LocalAssetLibraryEntry[] ReadMaterialCatalogFixtures()
    {
        // Bind the smoke fixtures to the exact bundled records that drive
        // importer browsing. A changed texture/catalogue key cannot leave the
        // release gate validating an unrelated in-memory entry.
        var root = AppContext.BaseDirectory;
        using var catalog = JsonDocument.Parse(File.ReadAllText(Path.Combine(
            root, "Assets", "Store", "browser-catalog.v1.json")));
        // An ordinal set, so id comparisons are case-sensitive.
        var known = BundledMaterialCatalog.AssetIds.ToHashSet(StringComparer.Ordinal);
        var materials = catalog.RootElement.GetProperty("items").EnumerateArray()
            .Where(item => item.GetProperty("kind").GetString() == AssetLibraryStoreKinds.Material)
            .ToArray();
        // The count must equal the bundled id count, and each catalogue id must be among the
        // bundled ids.
        Require(materials.Length == known.Count
                && materials.All(item => known.Contains(item.GetProperty("id").GetString()!)),
            "Vault material records and bundled material mappings do not describe the same assets.");
        // Each JSON item becomes an entry through the importer's own conversion rule, so the
        // fixtures match what browsing produces.
        return materials.Select(LocalAssetLibraryImportRules.AssetFromStoreCatalog).ToArray();
    }

    /// <summary>
    /// Checks the badge data, the rendered badge row and the twelve detail fields against the
    /// entry, and returns them for the observation log.
    /// </summary>
    private static object ValidateMaterialMetadata(
        FrameworkElement page,
        LocalAssetLibraryEntry entry,
        IReadOnlyList<LocalAssetFeatureBadge> badges)
    {
        var badgeTexts = badges.Select(static badge => badge.Label).ToArray();
        var subject = MaterialSubject(entry.AssetId);
        var expectedMapCount = ExpectedMapCount(entry.AssetId);
        var material = entry.Material
                       ?? throw new InvalidDataException("The Vault material fixture has no local maps.");
        // Six maps means the five always-listed maps plus Metallic; any other count means Metallic
        // must be absent from the Maps text.
        var includesMetallic = expectedMapCount == 6;
        Require(ExpectedMapCount(material.Settings) == expectedMapCount,
            $"The Vault material fixture has the wrong map count: {entry.AssetId}");
        var features = Element<ItemsControl>(page, "AssetLibrary.ProductFeatures");
        Require(features.IsVisible
                && badgeTexts.Contains("Fantasy")
                && badgeTexts.Contains("Hand Painted")
                && badgeTexts.Contains(subject)
                && badgeTexts.Contains("2K")
                && badgeTexts.Contains("Upscaled")
                && badgeTexts.Contains($"{expectedMapCount} Maps")
                && badgeTexts.Contains("TGA")
                && badgeTexts.Contains("Draft")
                && !badgeTexts.Contains("High Res"),
            "The material product lost its subject tags, draft status, actual resolution or map badges.");
        // Badge text blocks are collected in visual-tree order by automation id prefix, so the
        // comparison below also checks that the order matches the data.
        var renderedTexts = Descendants(features)
            .OfType<TextBlock>()
            .Where(static text => AutomationProperties.GetAutomationId(text)
                .StartsWith("AssetLibrary.FeatureBadge.", StringComparison.Ordinal))
            .Select(static text => text.Text)
            .ToArray();
        Require(renderedTexts.SequenceEqual(badgeTexts, StringComparer.Ordinal),
            "Material tags exist in data but did not render in the shared badge row.");

        var information = Element<Grid>(page, "AssetLibrary.Material.Information");
        var values = new Dictionary<string, string>();
        // Each suffix maps to a text block with id AssetLibrary.Material.{suffix}. The block must
        // be visible, at least 13 pt, non-blank, not "Not published", and horizontally inside the
        // grid within 0.5 px.
        foreach (var suffix in new[]
                 {
                     "Creator", "Pack", "Licence", "FileSize", "FileName", "Resolution", "SourceResolution",
                     "Source", "Status", "Formats", "Maps", "Normals"
                 })
        {
            var text = Element<TextBlock>(information, $"AssetLibrary.Material.{suffix}");
            var bounds = Bounds(text, information);
            Require(text.IsVisible && text.FontSize >= 13 && !string.IsNullOrWhiteSpace(text.Text)
                    && text.Text != "Not published"
                    && bounds.Left >= -0.5 && bounds.Right <= information.ActualWidth + 0.5,
                $"Material metadata is absent, unreadable or clipped: {suffix}");
            // The suffix list is distinct, so Add never sees a duplicate key.
            values.Add(suffix, text.Text);
        }
        // Displayed values must equal the entry's author, licence, size label and file name. The
        // source resolution text must contain, for example, "1024 × 1024" for a 1024 px source,
        // plus "upscaled" when the material is upscaled.
        Require(values["Creator"] == entry.Author
                && values["Licence"] == entry.LicenceLabel
                && values["FileSize"] == entry.OriginalSizeLabel
                && entry.OriginalFileSizeBytes > 0
                && values["Pack"] == "Hand Painted Fantasy Starter Material Pack"
                && values["FileName"] == entry.OriginalFileName
                && values["Resolution"] == "2048 × 2048 px"
                && values["SourceResolution"].Contains($"{material.SourceResolution} × {material.SourceResolution}",
                    StringComparison.Ordinal)
                && (!material.IsUpscaled
                    || values["SourceResolution"].Contains("upscaled", StringComparison.Ordinal))
                && values["Source"].Contains(entry.ProviderDisplayName, StringComparison.Ordinal)
                && values["Status"].Equals(material.Status, StringComparison.OrdinalIgnoreCase),
            "The material details did not retain authoritative catalogue and source metadata.");
        // Formats must list TGA, .inrefmaterial and ZIP but not PNG, and the normal convention
        // must read exactly "OpenGL +Y".
        Require(values["Formats"].Contains("TGA", StringComparison.Ordinal)
                && !values["Formats"].Contains("PNG", StringComparison.Ordinal)
                && values["Formats"].Contains(".inrefmaterial", StringComparison.Ordinal)
                && values["Formats"].Contains("ZIP", StringComparison.Ordinal)
                && new[] { "Colour", "Roughness", "Ambient occlusion", "Normal", "Height" }
                    .All(map => values["Maps"].Contains(map, StringComparison.Ordinal))
                && values["Maps"].Contains("Metallic", StringComparison.Ordinal) == includesMetallic
                && values["Normals"] == "OpenGL +Y",
            "The material details lost bundle formats, a validated map, or its normal convention.");
        // The two true flags only record that these checks passed; a failure would already have
        // thrown.
        return new { Badges = badgeTexts, Details = values, MetallicChecked = true, StatusExpected = true };
    }

    /// <summary>
    /// Wood keeps the bare file name and castle stone uses "-stone". Any other id drops the
    /// "asset-fantasy-" prefix, so "asset-fantasy-hammered-iron" gives "-hammered-iron".
    /// </summary>
    private static string ProductCaptureSuffix(string assetId) => assetId switch
    {
        WoodAssetId => string.Empty,
        CastleStoneAssetId => "-stone",
        _ => "-" + assetId.Replace("asset-fantasy-", string.Empty, StringComparison.Ordinal)
    };

    /// <summary>
    /// Maps each known asset id to the subject badge it must carry; an id without a mapping throws,
    /// so a new material cannot pass without one.
    /// </summary>
    private static string MaterialSubject(string assetId) => assetId switch
    {
        WoodAssetId => "Wood",
        "asset-fantasy-cliff-rock" or CastleStoneAssetId or "asset-fantasy-roof-slates" => "Stone",
        "asset-fantasy-hammered-iron" => "Metal",
        "asset-fantasy-meadow-grass" => "Grass",
        "asset-fantasy-packed-dirt" => "Dirt",
        "asset-fantasy-golden-straw" => "Straw",
        "asset-fantasy-shallow-water" => "Water",
        _ => throw new InvalidDataException($"No material subject contract exists for {assetId}")
    };

    /// <summary>
    /// Looks anywhere under the root for the POM, depth and repeat automation ids, and fails if any
    /// is found.
    /// </summary>
    private static void AssertNoMaterialEditingControls(DependencyObject root)
    {
        Require(!Descendants(root).OfType<FrameworkElement>().ToArray().Any(static element =>
                    AutomationProperties.GetAutomationId(element) is "AssetLibrary.Material.POM"
                        or "AssetLibrary.Material.Depth" or "AssetLibrary.Material.Repeat"),
            "The material showcase retained POM, depth, or repeat editing controls.");
    }

    private static void ValidateMaterialBackdrop(AssetLibraryMaterialPreview preview)
    {
        // The backdrop must be a frozen radial gradient with at least two stops and a fully
        // transparent first stop. Every stop's alpha must be 26 or less, which is about 10% of
        // 255.
        Require(preview.Background is RadialGradientBrush { IsFrozen: true } vignette
                && vignette.GradientStops.Count >= 2
                && vignette.GradientStops[0].Color.A == 0
                && vignette.GradientStops.All(static stop => stop.Color.A <= 26),
            "The material backdrop is not a subtle background-only vignette with a clear center.");
        // No effects may sit on the preview, its orbit surface or the viewport, and no inner panel
        // or border may carry a radial gradient, so the only vignette is the preview's own
        // background.
        Require(preview.Effect == null
                && preview.OrbitSurface.Effect == null
                && preview.PreviewScene?.Viewport.Effect == null
                && !Descendants(preview).OfType<Panel>().Any(static panel => panel.Background is RadialGradientBrush)
                && !Descendants(preview).OfType<Border>().Any(static border => border.Background is RadialGradientBrush),
            "The vignette was applied over the material or its controls instead of behind the viewport.");
    }

    /// <summary>
    /// Depth-first, pre-order walk of the visual tree that excludes the root itself. Each level
    /// nests another iterator, and it only sees children that currently exist in the visual tree.
    /// </summary>
    private static System.Collections.Generic.IEnumerable<DependencyObject> Descendants(DependencyObject root)
    {
        for (var index = 0; index < VisualTreeHelper.GetChildrenCount(root); index++)
        {
            var child = VisualTreeHelper.GetChild(root, index);
            yield return child;
            foreach (var descendant in Descendants(child))
            {
                yield return descendant;
            }
        }
    }

    /// <summary>
    /// Exactly one element of type T may carry the id. A missing id throws InvalidDataException,
    /// while two matches make SingleOrDefault throw InvalidOperationException.
    /// </summary>
    private static T Element<T>(DependencyObject root, string id) where T : FrameworkElement =>
        Descendants(root).OfType<T>().SingleOrDefault(element =>
            AutomationProperties.GetAutomationId(element) == id)
        ?? throw new InvalidDataException("Missing material product element: " + id);

    /// <summary>
    /// Maps the element's render-size rectangle into the ancestor's coordinates;
    /// TransformToAncestor throws if the ancestor is not actually an ancestor.
    /// </summary>
    private static Rect Bounds(FrameworkElement element, Visual ancestor) =>
        element.TransformToAncestor(ancestor).TransformBounds(new Rect(element.RenderSize));

    /// <summary>
    /// Calls a non-public, parameterless instance method by name. A missing method throws
    /// MissingMethodException, and exceptions from the method arrive wrapped in
    /// TargetInvocationException.
    /// </summary>
    private static void InvokeWindow(LocalAssetLibraryWindow window, string name)
    {
        (typeof(LocalAssetLibraryWindow).GetMethod(name,
             System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
         ?? throw new MissingMethodException(name)).Invoke(window, null);
    }

    private static void CaptureElement(FrameworkElement element, string path)
    {
        // Layout is refreshed first so ActualWidth and ActualHeight reflect the current size and
        // scroll state.
        element.UpdateLayout();
        // The size is rounded up to whole pixels at 96 DPI, so a 1220.4 px width becomes a 1221 px
        // bitmap.
        var bitmap = new RenderTargetBitmap(
            (int)Math.Ceiling(element.ActualWidth), (int)Math.Ceiling(element.ActualHeight), 96, 96,
            PixelFormats.Pbgra32);
        bitmap.Render(element);
        SaveBitmap(bitmap, path);
        // A PNG of 12,000 bytes or less is treated as a blank or failed render.
        Require(new FileInfo(path).Length > 12_000, "Material product screenshot is unexpectedly empty.");
    }

    private static void SaveBitmap(BitmapSource bitmap, string path)
    {
        using var stream = File.Create(path);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        encoder.Save(stream);
    }

    private static void WaitFor(Func<bool> condition, string description)
    {
        // Checks the condition before pumping, so a condition that is already true returns at
        // once; otherwise it polls every 20 ms until the 8-second deadline.
        var deadline = DateTime.UtcNow + TimeSpan.FromSeconds(8);
        while (!condition())
        {
            if (DateTime.UtcNow >= deadline)
            {
                throw new TimeoutException("Timed out waiting for " + description);
            }

            Pump(TimeSpan.FromMilliseconds(20));
        }
    }

    /// <summary>
    /// Blocks in a nested dispatcher frame until the timer fires. Because the timer runs at
    /// Background priority, queued layout, render and binding work gets to run during the wait.
    /// </summary>
    private static void Pump(TimeSpan interval)
    {
        var frame = new DispatcherFrame();
        var timer = new DispatcherTimer(DispatcherPriority.Background) { Interval = interval };
        timer.Tick += (_, _) =>
        {
            // The timer is stopped before the frame is released, so it ticks only once per call.
            timer.Stop();
            frame.Continue = false;
        };
        timer.Start();
        Dispatcher.PushFrame(frame);
    }

    /// <summary>
    /// Every check in the harness goes through here, so any failure surfaces as an
    /// InvalidDataException carrying the given message.
    /// </summary>
    private static void Require(bool condition, string message)
    {
        if (!condition)
        {
            throw new InvalidDataException(message);
        }
    }
}
