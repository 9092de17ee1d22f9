/*
 * Smoke checks for the asset library product page: the title overlay at the bottom of the image,
 * Back and the primary action in the purchase footer, pricing, the order and content of the image
 * details, and whether hidden search metadata stays searchable while kept out of the visible
 * badges. The layout checks find elements by automation id through ProductChromeElement, measure
 * them with ProductViewportBounds against a chosen container, and pass one compound condition to
 * Require with a failure message. AssertProductBackRouting raises synthetic mouse and click events
 * and then pumps the dispatcher, so it needs a loaded window with the product page showing. The
 * two watermark helpers read or save a bitmap's pixels.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.WebSockets;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Interop;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using InRef.Models.AssetLibrary;
using InRef.Services.AssetLibrary;
using InRef.ViewModels.AssetLibrary;
using InRef.Windows;

namespace InRef.Systems.Diagnostics.Smoke;

public static partial class AssetLibraryVisualSmokeHarness
{
	/// <summary>
	/// Returns the bitmap as Pbgra32 rows, four bytes per pixel, top row first; a 100-pixel-wide
	/// image gives 400-byte rows and a buffer of 400 times the height.
	/// </summary>
	private static byte[] WatermarkPixels(BitmapSource bitmap)
	{
		// Converting first makes the width times 4 stride right for any source format; an 8-bit or
		// 24-bit source copied directly would not fit this buffer.
		var converted = new FormatConvertedBitmap(bitmap, PixelFormats.Pbgra32, null, 0.0);
		var stride = converted.PixelWidth * 4;
		var pixels = new byte[stride * converted.PixelHeight];
		converted.CopyPixels(pixels, stride, 0);
		return pixels;
	}

	/// <summary>
	/// Writes a single-frame PNG to path, replacing any existing file; the stream is disposed after
	/// Save.
	/// </summary>
	private static void SaveWatermarkCapture(BitmapSource bitmap, string path)
	{
		var encoder = new PngBitmapEncoder();
		encoder.Frames.Add(BitmapFrame.Create(bitmap));
		using var stream = File.Create(path);
		encoder.Save(stream);
	}

	/// <summary>
	/// Returns the overlay's bounds in page coordinates after checking that the overlay is a
	/// sibling drawn over the preview (same visual parent, not inside it), lets clicks pass
	/// through, and lines up with the preview's left edge, bottom and width.
	/// </summary>
	private static Rect AssertProductTitleOverlay(
		FrameworkElement page,
		FrameworkElement preview,
		string expectedTitle)
	{
		var overlay = ProductChromeElement<Border>(page, "AssetLibrary.ProductTitleOverlay");
		var title = ProductChromeElement<TextBlock>(overlay, "AssetLibrary.ProductTitle");
		var purchase = ProductChromeElement<FrameworkElement>(page, "AssetLibrary.ProductPurchase");
		var back = ProductChromeElement<Button>(purchase, "AssetLibrary.BackToGallery");
		var primary = ProductChromeElement<Button>(purchase, "AssetLibrary.PrimaryAction");
		// The title is compared with the overlay's own size, and Back and the primary action with
		// the purchase area's, so each is measured against that container, not the page.
		var overlayBounds = ProductViewportBounds(overlay, page);
		var previewBounds = ProductViewportBounds(preview, page);
		var titleBounds = ProductViewportBounds(title, overlay);
		var backBounds = ProductViewportBounds(back, purchase);
		var primaryBounds = ProductViewportBounds(primary, purchase);

		// Edges may differ by up to half a DIP: an overlay left of 10.3 against a preview left of
		// 10.0 passes. The overlay's top may sit below the preview's top because it only covers a
		// band at the bottom. A primary action that is not Visible skips the Back-before-primary
		// check.
		Require(
			ReferenceEquals(VisualTreeHelper.GetParent(overlay), VisualTreeHelper.GetParent(preview))
			&& !Descendants(preview).Contains(overlay)
			&& !overlay.IsHitTestVisible
			&& Math.Abs(overlayBounds.Left - previewBounds.Left) <= 0.5
			&& Math.Abs(overlayBounds.Bottom - previewBounds.Bottom) <= 0.5
			&& Math.Abs(overlayBounds.Width - previewBounds.Width) <= 0.5
			&& overlayBounds.Top >= previewBounds.Top - 0.5
			&& title.Text == expectedTitle
			&& title.FontSize >= 18
			&& title.TextAlignment == TextAlignment.Center
			&& Math.Abs((titleBounds.Left + titleBounds.Width / 2.0) - (overlay.ActualWidth / 2.0)) <= 0.5
			&& titleBounds.Bottom <= overlay.ActualHeight
			&& backBounds.Left >= 0
			&& backBounds.Right <= purchase.ActualWidth + 0.5
			&& (primary.Visibility != Visibility.Visible || backBounds.Right <= primaryBounds.Left),
			"The product title was not centered at the image bottom, or Back was missing from the footer.");

		// Readability needs an opaque pure white title on a gradient of at least two stops that
		// are all black; any other brush type goes to the failing branch.
		var background = overlay.Background as LinearGradientBrush;
		if (title.Foreground is SolidColorBrush foreground
			&& foreground.Color is { A: 255, R: 255, G: 255, B: 255 }
			&& background is not null
			&& background.GradientStops is { Count: >= 2 }
			&& background.GradientStops.All(stop =>
				stop.Color.R == 0 && stop.Color.G == 0 && stop.Color.B == 0))
		{
			// After sorting by offset, the first stop must be nearly clear (alpha at most 30) and
			// the last fairly dark (alpha at least 160). EndPoint.Y above StartPoint.Y makes the
			// fade darken toward the image bottom, e.g. stops at offset 0 alpha 0 and offset 1
			// alpha 200 pass.
			var mostTransparent = background.GradientStops.OrderBy(stop => stop.Offset).First().Color;
			var mostVisible = background.GradientStops.OrderBy(stop => stop.Offset).Last().Color;
			Require(
				mostTransparent.A <= 30
				&& mostVisible.A >= 160
				&& background.EndPoint.Y > background.StartPoint.Y,
				"The bottom image title lost its readable foreground or fade in the active theme.");
		}
		else
		{
			Require(false, "The bottom image title lost its readable foreground or fade in the active theme.");
		}

		return overlayBounds;
	}

	/// <summary>
	/// Checks in order that neither Back nor its icon can start a dock detach, that pressing the
	/// icon leaves zoom and preview capture alone, and that clicking Back at zoom 2 collapses the
	/// page with zoom back at 1.
	/// </summary>
	private static void AssertProductBackRouting(
		LocalAssetLibraryWindow window,
		FrameworkElement page,
		FrameworkElement preview,
		Button back)
	{
		// Single throws if Back holds no TintedIcon or more than one.
		var glyph = Descendants(back).OfType<InRef.UI.TintedIcon>().Single();
		Require(
			!LocalAssetLibraryWindow.CanStartDockDetachFrom(back)
			&& !LocalAssetLibraryWindow.CanStartDockDetachFrom(glyph),
			"The image-overlay Back action could start detaching Vault.");

		var zoom = window.ProductPreviewZoom;
		// Raising the tunnelling Preview down and up events on the glyph routes them from the root
		// through each ancestor to the icon, as a real press would, so any handler on the way sees
		// them.
		foreach (var routedEvent in new RoutedEvent[]
		{
			UIElement.PreviewMouseLeftButtonDownEvent,
			UIElement.PreviewMouseLeftButtonUpEvent,
		})
		{
			glyph.RaiseEvent(new MouseButtonEventArgs(
				Mouse.PrimaryDevice,
				Environment.TickCount,
				MouseButton.Left)
			{
				RoutedEvent = routedEvent,
				Source = glyph,
			});
		}

		// Zoom must be unchanged within 0.001, and the preview must not have taken mouse capture.
		Require(
			Math.Abs(window.ProductPreviewZoom - zoom) <= 0.001
			&& !preview.IsMouseCaptured,
			"Pointer input on the Back icon leaked into image zoom or pan capture.");

		// Zoom is set to 2 about the preview's centre before the click, so a Back that did not
		// reset zoom would leave 2.0 and fail the check below.
		InvokeProductViewportMethod(window, "SetProductPreviewZoom", 2.0, new Point(preview.ActualWidth / 2, preview.ActualHeight / 2));
		back.RaiseEvent(new RoutedEventArgs(Button.ClickEvent, back));
		// The click's effects are read only after PumpDispatcher has run for 25 ms.
		PumpDispatcher(TimeSpan.FromMilliseconds(25));
		Require(
			page.Visibility == Visibility.Collapsed
			&& Math.Abs(window.ProductPreviewZoom - 1.0) <= 0.001,
			"Back did not leave image inspection and restore the gallery without changing zoom.");
	}

	/// <summary>
	/// Checks that the purchase strip fits inside the purchase area, that the action is at least 34
	/// DIP tall and centred in the strip, and that Back sits to its left with an 8 DIP gap and
	/// matching vertical centre.
	/// </summary>
	private static object AssertProductPurchasePresentation(FrameworkElement page)
	{
		var purchase = ProductChromeElement<FrameworkElement>(page, "AssetLibrary.ProductPurchase");
		var sale = ProductChromeElement<TextBlock>(purchase, "AssetLibrary.ProductSale");
		var dock = ProductChromeElement<FrameworkElement>(purchase, "AssetLibrary.ProductPurchaseStrip");
		var back = ProductChromeElement<Button>(dock, "AssetLibrary.BackToGallery");
		var action = ProductChromeElement<Button>(dock, "AssetLibrary.PrimaryAction");
		var offer = ProductChromeElement<TextBlock>(dock, "AssetLibrary.ProductOffer");
		var regular = ProductChromeElement<TextBlock>(dock, "AssetLibrary.ProductRegularOffer");
		var badge = ProductChromeElement<TextBlock>(dock, "AssetLibrary.ProductDiscount");
		// The price group is found by element Name, not automation id; Single throws if it is
		// missing or appears twice.
		var pricing = Descendants(dock).OfType<FrameworkElement>().Single(element => element.Name == "ProductPriceGroup");
		var dockBounds = ProductViewportBounds(dock, purchase);
		var actionBounds = ProductViewportBounds(action, dock);
		var backBounds = ProductViewportBounds(back, dock);
		var pricingBounds = ProductViewportBounds(pricing, dock);
		var offerBounds = ProductViewportBounds(offer, purchase);

		// With a 400 DIP strip and a 120 DIP action, the action's left must be 140 within 0.5, and
		// Back's right edge must be 132 within 0.5. The pricing group must end above the action's
		// top.
		Require(
			dockBounds.Left >= 0 && dockBounds.Right <= purchase.ActualWidth + 0.5
			&& dockBounds.Bottom <= purchase.ActualHeight + 0.5
			&& action.ActualHeight >= 34
			&& offer.FontSize >= 16
			&& actionBounds.Left >= 0
			&& actionBounds.Right <= dock.ActualWidth + 0.5
			&& actionBounds.Bottom <= dock.ActualHeight + 0.5
			&& pricingBounds.Left >= 0 && pricingBounds.Right <= dock.ActualWidth + 0.5
			&& offerBounds.Left >= 0 && offerBounds.Right <= purchase.ActualWidth + 0.5
			&& actionBounds.Top >= pricingBounds.Bottom
			&& backBounds.Right <= actionBounds.Left
			&& Math.Abs(actionBounds.Left - backBounds.Right - 8) <= 0.5
			&& Math.Abs((backBounds.Top + backBounds.Height / 2.0) - (actionBounds.Top + actionBounds.Height / 2.0)) <= 1
			&& Math.Abs((actionBounds.Left + actionBounds.Width / 2.0) - (dock.ActualWidth / 2.0)) <= 0.5,
			$"The {purchase.ActualWidth:0.#}-DIP purchase footer clipped or lost its centered action and left-hand Back button.");

		// Only TextBlocks whose text equals the button's content string count as its label; at
		// least one must exist and every one must use the button's foreground.
		var actionText = Descendants(action).OfType<TextBlock>()
			.Where(text => text.Text == action.Content?.ToString()).ToArray();
		// Brushes are compared with the theme's Brush.Text and Brush.ControlBg resources so the
		// check follows the active theme. The fixed texts tie it to an entry priced £12.00 regular
		// and £9.00 offer, a 25% discount, with the regular price struck through.
		Require(
			action.Background is SolidColorBrush
			&& actionText.Length > 0 && actionText.All(text => Equals(text.Foreground, action.Foreground))
			&& Equals(action.Foreground, action.FindResource("Brush.Text"))
			&& Equals(action.Background, action.FindResource("Brush.ControlBg"))
			&& regular.Text == "£12.00" && regular.TextDecorations.Count > 0
			&& offer.Text == "£9.00" && badge.Text == "-25%"
			&& action.IsEnabled && !string.IsNullOrWhiteSpace(sale.Text),
			"The purchase footer lost its theme-aware neutral action or authoritative discounted pricing.");
		// Only ActualWidth comes from layout; the other flags are constants.
		return new { HasDiscount = true, OfferLeft = true, SaleRight = true, purchase.ActualWidth };
	}

	/// <summary>
	/// Searches every descendant of type T for the automation id. SingleOrDefault throws if two
	/// elements match; no match throws an InvalidOperationException naming the id.
	/// </summary>
	private static T ProductChromeElement<T>(DependencyObject root, string id)
		where T : FrameworkElement
	{
		return Descendants(root).OfType<T>()
			.SingleOrDefault(element => AutomationProperties.GetAutomationId(element) == id)
			?? throw new InvalidOperationException($"The Vault product chrome lost '{id}'.");
	}

	/// <summary>
	/// Needs a selected entry. Checks that the details show exactly the bound licence, file size
	/// and resolution fields, that the description matches the entry, and that no heading labels or
	/// purchase hint are visible.
	/// </summary>
	private static object AssertImageProductInformation(
		FrameworkElement page,
		LocalAssetLibraryViewModel viewModel)
	{
		var entry = viewModel.SelectedEntry
			?? throw new InvalidOperationException("The image details lost their selected entry.");
		var information = ProductChromeElement<FrameworkElement>(page, "AssetLibrary.ProductInformation");
		var description = ProductChromeElement<TextBlock>(page, "AssetLibrary.ProductDescription");
		var license = ProductChromeElement<TextBlock>(information, "AssetLibrary.ProductLicense");
		var fileSize = ProductChromeElement<TextBlock>(information, "AssetLibrary.ProductFileSize");
		var resolution = ProductChromeElement<TextBlock>(information, "AssetLibrary.ProductResolution");
		// A field counts only if its Text has a Binding, so plain literal labels are ignored,
		// while any added bound field breaks the count of three.
		var fields = Descendants(information).OfType<TextBlock>()
			.Where(text => BindingOperations.GetBinding(text, TextBlock.TextProperty) is not null)
			.ToArray();
		var visibleText = Descendants(page).OfType<TextBlock>().ToArray();
		Require(
			fields.Length == 3 && fields.Contains(license)
			&& fields.Contains(fileSize) && fields.Contains(resolution)
			&& fields.All(value => value.FontSize >= 12
				&& value.TextWrapping == TextWrapping.Wrap)
			&& description.Text == entry.Description && description.FontSize >= 13
			&& license.Text == entry.LicenceLabel
			&& fileSize.Text == viewModel.SelectedImageSize
			&& resolution.Text == viewModel.SelectedImageResolution
			&& !string.IsNullOrWhiteSpace(fileSize.Text)
			&& !string.IsNullOrWhiteSpace(resolution.Text)
			&& !visibleText.Any(value => value.Visibility == Visibility.Visible
				&& value.Text is "Information" or "Availability" or "Content" or "Source" or "Details" or "Status")
			&& !visibleText.Any(value =>
				value.Visibility == Visibility.Visible
				&& (value.Name == "ProductPurchaseHint"
					|| BindingOperations.GetBinding(value, TextBlock.TextProperty)?.Path?.Path == "IntegrationHint")),
			"Image details retained extra information/status copy, lost a requested field, or showed the purchase hint.");

		foreach (var value in fields)
		{
			// Each field must fit the information panel's width, with half a DIP allowed on the
			// right.
			var bounds = ProductViewportBounds(value, information);
			Require(bounds.Left >= 0 && bounds.Right <= information.ActualWidth + 0.5,
				$"The image detail '{AutomationProperties.GetAutomationId(value)}' clipped inside the dock.");
		}

		var tags = ProductChromeElement<ItemsControl>(page, "AssetLibrary.ProductFeatures");
		var divider = ProductChromeElement<Border>(page, "AssetLibrary.ProductDescriptionDivider");
		// Order is checked by index among the description's Panel siblings: description first,
		// then tags, divider and information. A missing element gives index -1 and fails.
		var siblings = VisualTreeHelper.GetParent(description) is Panel parent
			? parent.Children.Cast<UIElement>().ToArray()
			: null;
		if (siblings is null)
		{
			throw new InvalidOperationException("The product description lost its detail stack.");
		}
		var descriptionIndex = Array.IndexOf(siblings, description);
		Require(
			descriptionIndex == 0
			&& Array.IndexOf(siblings, tags) == descriptionIndex + 1
			&& Array.IndexOf(siblings, divider) == descriptionIndex + 2
			&& Array.IndexOf(siblings, information) == descriptionIndex + 3,
			"Product details were not ordered description, tags, then licence and metadata.");
		// Positions are compared only when the description is visible. Its top must lie at most 20
		// DIP below the preview's bottom.
		if (description.Visibility == Visibility.Visible)
		{
			var tagBounds = ProductViewportBounds(tags, page);
			var dividerBounds = ProductViewportBounds(divider, page);
			var descriptionBounds = ProductViewportBounds(description, page);
			var informationBounds = ProductViewportBounds(information, page);
			var mediaBounds = ProductViewportBounds(
				ProductChromeElement<FrameworkElement>(page, "AssetLibrary.ProductPreview"), page);
			Require(
				descriptionBounds.Top >= mediaBounds.Bottom
				&& descriptionBounds.Top - mediaBounds.Bottom <= 20
				&& tagBounds.Top >= descriptionBounds.Bottom
				&& dividerBounds.Top >= tagBounds.Bottom
				&& informationBounds.Top >= dividerBounds.Bottom,
				"The image description did not sit directly below its image and before the tags and licence.");
		}
		// For the basalt fixture the shown size must come from the original: 22,100,000 bytes
		// divided by 1,048,576 is about 21.08, shown as "21.1 MB", and the original must be larger
		// than the stored file.
		if (entry.AssetId == "asset-basalt-fracture")
		{
			Require(
				entry.OriginalFileSizeBytes == 22_100_000
				&& entry.OriginalFileSizeBytes > entry.FileSizeBytes
				&& fileSize.Text == "21.1 MB"
				&& resolution.Text == "6200 × 6200 px",
				"Basalt image details described the small preview rather than its published original.");
		}
		return new
		{
			Description = description.Text,
			License = license.Text,
			FileSize = fileSize.Text,
			Resolution = resolution.Text,
		};
	}

	/// <summary>
	/// Parses 10,000 searchTags from JSON and attaches them to an entry with 50 ordinary tags. The
	/// badge builder must return exactly 10 labels that are distinct ignoring case, none from the
	/// metadata and not subject49, while SearchIndex still holds metadata9999 and subject49.
	/// </summary>
	private static object AssertProductMetadataSearchContract()
	{
		// Serializing and then parsing gives the protocol reader a real JsonElement, as it would
		// get from a store response.
		using var document = JsonDocument.Parse(JsonSerializer.Serialize(new
		{
			searchTags = Enumerable.Range(0, 10000)
				.Select(index => $"metadata{index}").ToArray(),
		}));
		var protocolTags = InRefWebAssetStoreProtocol.ReadOptionalMetadataTags(
			document.RootElement, "searchTags");
		var entry = new LocalAssetLibraryEntry
		{
			AssetId = "store:metadata-search-smoke",
			Title = "Metadata search fixture",
			Origin = LocalAssetLibraryOrigin.Store,
			Kind = LocalAssetLibraryContentKind.Image,
			ImagePixelWidth = 6200,
			ImagePixelHeight = 6200,
			OriginalFileName = "original.jpg",
			MimeType = "image/jpeg",
			Tags = Enumerable.Range(0, 50).Select(index => $"subject{index}").ToArray(),
			SearchTags = protocolTags,
		};
		var features = LocalAssetFeatureBadgeBuilder.Build(entry, null, null);
		Require(
			protocolTags.Count == 10000
			&& features.Count == 10
			&& features.Select(badge => badge.Label)
				.Distinct(StringComparer.OrdinalIgnoreCase).Count() == 10
			&& !features.Any(badge =>
				badge.Label.Contains("metadata", StringComparison.OrdinalIgnoreCase))
			&& !features.Any(badge => badge.Label.Equals("subject49", StringComparison.OrdinalIgnoreCase))
			&& entry.SearchIndex.Contains("metadata9999", StringComparison.OrdinalIgnoreCase)
			&& entry.SearchIndex.Contains("subject49", StringComparison.OrdinalIgnoreCase),
			"The ten visible badges discarded searchable hidden metadata or leaked it into the public badge row.");
		return new
		{
			VisibleBadges = features.Count,
			SearchTags = protocolTags.Count,
			HiddenTagInIndex = true,
			HiddenBadgeAbsent = true,
		};
	}
}
