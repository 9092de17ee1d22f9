/*
 * Builds a WPF panel that shows either the other items of an asset pack or, for a single image, a
 * "More like this" mosaic led by a large tile for its parent pack. The constructor removes
 * duplicate entries, picks the members, adds the heading and an optional caption, then starts one
 * background load. That load fills the parent's cover image and adds a member tile each time a
 * preview arrives, one preview at a time. Every new tile and every width change recompute the
 * mosaic grid. Dispose sets a flag and cancels the shared token, which stops pending loads from
 * adding tiles and stops clicks from navigating.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using InRef.Models.AssetLibrary;
using System.Net.Http;
using InRef.Services.AssetLibrary;
using System.Threading;
using System.Threading.Tasks;

namespace InRef.Controls;

internal sealed class AssetLibraryPackPreview : StackPanel, IDisposable
{
    /// <summary>
    /// Caps how many member tiles are shown; cover candidates are capped at one more, so the parent
    /// plus up to this many pack entries can be tried.
    /// </summary>
    private const int MaximumThumbnails = 64;
    private const double TileGap = 2;
    private readonly Action<LocalAssetLibraryEntry>? _navigate;
    /// <summary>
    /// Called with an entry, a longest-axis size (216 for member tiles, 432 for the cover) and the
    /// shared token; the result counts only if both its Image and SourcePath are set.
    /// </summary>
    private readonly Func<LocalAssetLibraryEntry, int, CancellationToken, Task<LocalAssetLibraryPreviewResult>> _previewLoader;
    private bool _disposed;
    /// <summary>
    /// One token source for every load this instance starts; only Dispose cancels it.
    /// </summary>
    private readonly CancellationTokenSource _loading = new();
    private readonly LocalAssetLibraryPreviewService _previews = new();
    private readonly AssetLibraryMosaicPanel _thumbnails = new() { Gap = TileGap };
    /// <summary>
    /// Tiles in the order they were added; UpdateTileLayout hands out grid slots in this order, and
    /// the parent tile is added first because AddParentTile runs before loading starts.
    /// </summary>
    private readonly List<Button> _tiles = [];

    public AssetLibraryPackPreview(
        LocalAssetLibraryEntry selected,
        IEnumerable<LocalAssetLibraryEntry> entries,
        Action<LocalAssetLibraryEntry>? navigate = null,
        Func<LocalAssetLibraryEntry, int, CancellationToken, Task<LocalAssetLibraryPreviewResult>>? previewLoader = null)
    {
        _navigate = navigate;
        // With no loader given, previews come from the preview service this control owns.
        _previewLoader = previewLoader ?? ((entry, axis, token) => _previews.LoadAsync(entry, axis, token));
        AutomationProperties.SetAutomationId(this, "AssetLibrary.Pack.Contents");

        // A null list is treated as empty; duplicates collapse to one entry per provider and asset
        // identity.
        var deduplicated = UniqueEntries(entries ?? []).ToArray();
        // An entry with no PackId is taken as the pack itself, so its own AssetId is matched
        // against the PackId of other entries.
        var packId = string.IsNullOrWhiteSpace(selected.PackId) ? selected.AssetId : selected.PackId;
        // A selected image is appended so it can still be a cover candidate when the list lacks
        // it; the DistinctBy drops that extra copy when it is already present. Packs, other
        // providers and entries with a blank PackId are filtered out.
        var packEntries = deduplicated.Concat(selected.Kind == LocalAssetLibraryContentKind.Image
                ? [selected]
                : [])
            .Where(entry => entry.Kind != LocalAssetLibraryContentKind.AssetPack && SameProvider(entry, selected) && !string.IsNullOrWhiteSpace(entry.PackId) && SameId(entry.PackId, packId))
            .DistinctBy(AssetIdentity, StringComparer.OrdinalIgnoreCase)
            .ToArray();
        // Pack selections get no related entries, so they also get no parent tile.
        var relatedEntries = selected.Kind == LocalAssetLibraryContentKind.Image ? RelatedEntries(selected, deduplicated) : [];
        // For an image, members are the related images; the parent pack is left out because it
        // gets its own tile. For a pack, members are its entries other than the pack itself.
        var members = selected.Kind == LocalAssetLibraryContentKind.Image
            ? relatedEntries.Where(entry => entry.Kind == LocalAssetLibraryContentKind.Image).ToArray()
            : packEntries.Where(entry => !SameAsset(entry, selected)).ToArray();
        // RelatedEntries puts the parent pack first, so this finds it when it exists.
        var parent = relatedEntries.FirstOrDefault(entry => entry.Kind == LocalAssetLibraryContentKind.AssetPack);
        // With nothing to show, only the message is added: no grid, no size handler and no load.
        if (members.Length == 0 && parent is null)
        {
            Children.Add(AssetLibraryDetailContent.Message("Item previews have not been published for this pack."));
            return;
        }

        // Example: 70 members that all have previews give 64 tiles and "Showing the first 64 item
        // previews."; 10 members with 3 lacking previews give 7 tiles and "3 items do not have a
        // published thumbnail."
        var visibleMembers = members.Where(HasImagePreview).Take(MaximumThumbnails).ToArray();
        // The count covers every member, including those that will get no tile.
        var heading = AssetLibraryDetailContent.Message(selected.Kind == LocalAssetLibraryContentKind.Image
            ? "More like this"
            : $"{members.Length} items in this pack");
        heading.Margin = new Thickness(0, 0, 0, 10);
        AutomationProperties.SetAutomationId(heading, selected.Kind == LocalAssetLibraryContentKind.Image ? "AssetLibrary.Related.Heading" : "AssetLibrary.Pack.Heading");
        Children.Add(heading);
        Children.Add(_thumbnails);
        _thumbnails.SizeChanged += OnThumbnailSizeChanged;
        if (visibleMembers.Length < members.Length)
        {
            var caption = AssetLibraryDetailContent.Message(
                visibleMembers.Length == MaximumThumbnails
                    ? $"Showing the first {MaximumThumbnails} item previews."
                    : $"{members.Length - visibleMembers.Length} items do not have a published thumbnail.");
            caption.FontSize = 12;
            caption.Margin = new Thickness(0, 8, 0, 0);
            Children.Add(caption);
        }

        // The parent tile goes on the grid at once with an empty image; its cover is filled in
        // later.
        var cover = parent is null ? null : AddParentTile(parent);
        // The parent's own preview is tried first, then the pack's entries. For an image this
        // includes the selected image, so the cover can fall back to it.
        var coverCandidates = parent is null ? [] : new[] { parent }.Concat(packEntries).Where(HasImagePreview).Take(MaximumThumbnails + 1).ToArray();
        // The task is discarded; LoadImageAsync turns cancellation and the listed I/O and network
        // errors into null.
        _ = LoadThumbnailsAsync(visibleMembers, cover, coverCandidates, _loading.Token);
    }

    private static bool SameId(string? first, string? second) =>
        string.Equals(first, second, StringComparison.OrdinalIgnoreCase);
    private static bool SameProvider(LocalAssetLibraryEntry first, LocalAssetLibraryEntry second) => SameId(first.ProviderId, second.ProviderId);
    private static bool SameAsset(LocalAssetLibraryEntry first, LocalAssetLibraryEntry second) => SameId(AssetIdentity(first), AssetIdentity(second));
    /// <summary>
    /// Joins the provider id to the first non-blank of AssetId, FilePath and PreviewFilePath with a
    /// control character between them. Because of the separator, provider "ab" with id "c" and
    /// provider "a" with id "bc" give different keys.
    /// </summary>
    private static string AssetIdentity(LocalAssetLibraryEntry entry) =>
        entry.ProviderId + "\x1f" + (!string.IsNullOrWhiteSpace(entry.AssetId) ? entry.AssetId : !string.IsNullOrWhiteSpace(entry.FilePath) ? entry.FilePath : entry.PreviewFilePath);

    /// <summary>
    /// Among entries with the same case-insensitive identity, the highest AssetRevision wins, then
    /// the one that has a preview. Title and id tie-breaks make the pick the same on every run.
    /// </summary>
    private static IEnumerable<LocalAssetLibraryEntry> UniqueEntries(IEnumerable<LocalAssetLibraryEntry> entries) =>
        entries.GroupBy(AssetIdentity, StringComparer.OrdinalIgnoreCase)
            .Select(group => group.Count() == 1
                ? group.First()
                : group.OrderByDescending(entry => entry.AssetRevision)
                    .ThenByDescending(HasImagePreview)
                    .ThenBy(entry => entry.Title, StringComparer.OrdinalIgnoreCase)
                    .ThenBy(entry => entry.ProviderId, StringComparer.OrdinalIgnoreCase)
                    .ThenBy(entry => entry.AssetId, StringComparer.OrdinalIgnoreCase)
                    .ThenBy(entry => entry.PreviewFilePath, StringComparer.OrdinalIgnoreCase)
                    .First());

    /// <summary>
    /// True when a local preview file exists, when an image's own file exists, or when a store
    /// entry has a remote preview URL. It checks the disk on every call.
    /// </summary>
    private static bool HasImagePreview(LocalAssetLibraryEntry entry) =>
        (!string.IsNullOrWhiteSpace(entry.PreviewFilePath) && File.Exists(entry.PreviewFilePath))
        || (entry.Kind == LocalAssetLibraryContentKind.Image && File.Exists(entry.FilePath))
        || (entry.Origin == LocalAssetLibraryOrigin.Store && !string.IsNullOrWhiteSpace(entry.RemotePreviewUrl));

    /// <summary>
    /// Matches a pack from the same provider whose AssetId or PackId equals the image's PackId. An
    /// exact AssetId match ranks first, then the highest revision, then AssetId order. An image
    /// with no PackId has no parent.
    /// </summary>
    private static LocalAssetLibraryEntry? FindParentPack(LocalAssetLibraryEntry selected, IEnumerable<LocalAssetLibraryEntry> entries)
    {
        return string.IsNullOrWhiteSpace(selected.PackId)
            ? null
            : entries
                .Where(entry => entry.Kind == LocalAssetLibraryContentKind.AssetPack && SameProvider(entry, selected)
                    && (SameId(entry.AssetId, selected.PackId) || SameId(entry.PackId, selected.PackId)))
                .OrderByDescending(entry => SameId(entry.AssetId, selected.PackId))
                .ThenByDescending(entry => entry.AssetRevision)
                .ThenBy(entry => entry.AssetId, StringComparer.OrdinalIgnoreCase)
                .FirstOrDefault();
    }

    /// <summary>
    /// True when the image has a parent pack or at least one image that shares a tag with it.
    /// </summary>
    internal static bool HasRelatedPreviews(LocalAssetLibraryEntry selected, IEnumerable<LocalAssetLibraryEntry> entries) =>
        RelatedEntries(selected, entries).Length > 0;
    /// <summary>
    /// Candidates are other images of the same Origin that have a preview and share at least one
    /// tag, sorted by how many tags they share. Example: tags {Tree, rock} against {tree, Rock,
    /// sky} share 2, so that entry ranks above one that shares 1. The parent pack, if found, is
    /// prepended.
    /// </summary>
    internal static LocalAssetLibraryEntry[] RelatedEntries(LocalAssetLibraryEntry selected, IEnumerable<LocalAssetLibraryEntry> entries)
    {
        if (selected.Kind != LocalAssetLibraryContentKind.Image || entries is null)
        {
            return [];
        }
        var deduplicated = UniqueEntries(entries).ToArray();
        var parent = FindParentPack(selected, deduplicated);
        var tags = NormalizedTags(selected).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var ranked = deduplicated
            .Where(entry => entry.Kind == LocalAssetLibraryContentKind.Image
                && entry.Origin == selected.Origin
                && !SameAsset(entry, selected))
            .Select(entry => new
            {
                Entry = entry,
                CommonTags = NormalizedTags(entry).Count(tags.Contains)
            })
            .Where(candidate => candidate.CommonTags > 0 && HasImagePreview(candidate.Entry))
            .OrderByDescending(candidate => candidate.CommonTags)
            .ThenBy(candidate => candidate.Entry.Title, StringComparer.OrdinalIgnoreCase)
            .ThenBy(candidate => candidate.Entry.ProviderId, StringComparer.OrdinalIgnoreCase)
            .ThenBy(candidate => candidate.Entry.AssetId, StringComparer.OrdinalIgnoreCase)
            .ThenBy(candidate => candidate.Entry.PreviewFilePath, StringComparer.OrdinalIgnoreCase)
            .Select(candidate => candidate.Entry);
        return (parent is null ? ranked : ranked.Prepend(parent)).ToArray();
    }

    /// <summary>
    /// Blank tags are dropped and the rest are trimmed and made unique without regard to case, so "
    /// Tree" and "tree" count as one shared tag.
    /// </summary>
    private static IEnumerable<string> NormalizedTags(LocalAssetLibraryEntry entry) =>
        (entry.Tags ?? []).Where(tag => !string.IsNullOrWhiteSpace(tag)).Select(tag => tag.Trim()).Distinct(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Returns the inner Image so the cover load can set its Source later; the tile spans two
    /// columns and two rows.
    /// </summary>
    private Image AddParentTile(LocalAssetLibraryEntry parent)
    {
        var artwork = new Grid { IsHitTestVisible = false, ClipToBounds = true };
        var image = new Image { Stretch = Stretch.UniformToFill, IsHitTestVisible = false };
        AutomationProperties.SetAutomationId(image, "AssetLibrary.Pack.Cover." + parent.AssetId);
        AutomationProperties.SetName(image, parent.Title);
        artwork.Children.Add(image);
        var title = new TextBlock
        {
            Text = parent.Title,
            Foreground = Brushes.White,
            FontWeight = FontWeights.SemiBold,
            FontSize = 18,
            LineHeight = 23.4,
            MaxHeight = 46.8,
            TextWrapping = TextWrapping.Wrap,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        AutomationProperties.SetAutomationId(title, "AssetLibrary.Pack.Title." + parent.AssetId);
        var shade = new LinearGradientBrush { StartPoint = new Point(0, 0), EndPoint = new Point(0, 1) };
        shade.GradientStops.Add(new GradientStop(Colors.Transparent, 0));
        shade.GradientStops.Add(new GradientStop(Color.FromArgb(205, 0, 0, 0), 0.4));
        shade.GradientStops.Add(new GradientStop(Color.FromArgb(245, 0, 0, 0), 1));
        shade.Freeze();
        var titleBand = new Border { Background = shade, VerticalAlignment = VerticalAlignment.Bottom, Padding = new Thickness(12, 24, 12, 12), Child = title };
        AutomationProperties.SetAutomationId(titleBand, "AssetLibrary.Pack.TitleBand");
        artwork.Children.Add(titleBand);
        // The title scales with tile width. At 240 wide the font is 240/13 ≈ 18.5, with a line
        // height of 24 and a 48 limit, so at most two lines show. At 130 wide, 10 clamps up to 13,
        // and the narrower padding applies below 180.
        artwork.SizeChanged += (_, args) =>
        {
            title.FontSize = Math.Clamp(args.NewSize.Width / 13, 13, 20);
            title.LineHeight = title.FontSize * 1.3;
            title.MaxHeight = title.LineHeight * 2;
            titleBand.Padding = args.NewSize.Width < 180 ? new Thickness(10, 18, 10, 10) : new Thickness(12, 24, 12, 12);
        };
        AddTile(parent, artwork, "AssetLibrary.Pack.Parent." + parent.AssetId, "Open pack: " + parent.Title, 2);
        return image;
    }

    /// <summary>
    /// Stores the entry in Tag, wires highlight and navigation, sets the span, registers the tile,
    /// then lays out every tile again.
    /// </summary>
    private void AddTile(LocalAssetLibraryEntry entry, FrameworkElement artwork, string automationId, string helpText, int span = 1)
    {
        var tile = new Button
        {
            Content = artwork,
            Tag = entry,
            ToolTip = entry.Title,
            Padding = new Thickness(0),
            BorderThickness = new Thickness(1),
            Margin = new Thickness(0),
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            VerticalContentAlignment = VerticalAlignment.Stretch,
            ClipToBounds = true,
            Cursor = Cursors.Hand,
            Template = CreateTileTemplate()
        };
        // Resource references let the colours follow later changes to the named brushes.
        tile.SetResourceReference(Control.BackgroundProperty, "Brush.PanelBg3");
        tile.SetResourceReference(Control.BorderBrushProperty, "Brush.BorderSoft");
        AutomationProperties.SetAutomationId(tile, automationId);
        AutomationProperties.SetName(tile, entry.Title);
        AutomationProperties.SetHelpText(tile, helpText);
        tile.MouseEnter += (_, _) => UpdateTileHighlight(tile);
        tile.MouseLeave += (_, _) => UpdateTileHighlight(tile);
        tile.GotKeyboardFocus += (_, _) => UpdateTileHighlight(tile);
        tile.LostKeyboardFocus += (_, _) => UpdateTileHighlight(tile);
        tile.Click += (_, args) =>
        {
            // Marking the click handled keeps it from reaching ancestor Click handlers; after
            // Dispose the click does nothing.
            args.Handled = true;
            if (!_disposed)
            {
                _navigate?.Invoke(entry);
            }
        };
        AssetLibraryMosaicPanel.SetColumnSpan(tile, span);
        AssetLibraryMosaicPanel.SetRowSpan(tile, span);
        _tiles.Add(tile);
        _thumbnails.Children.Add(tile);
        UpdateTileLayout();
    }

    /// <summary>
    /// Called on every hover and focus change, so the border shows the accent exactly while the
    /// tile is hovered or holds keyboard focus.
    /// </summary>
    private static void UpdateTileHighlight(Button button)
    {
        button.SetResourceReference(Control.BorderBrushProperty,
            button.IsMouseOver || button.IsKeyboardFocusWithin ? "Brush.Accent" : "Brush.BorderSoft");
    }

    /// <summary>
    /// Replaces the button's default look with a rounded border whose colours and thickness come
    /// from the tile, and uses Padding as the content margin. A pressed button drops to 0.82
    /// opacity.
    /// </summary>
    private static ControlTemplate CreateTileTemplate()
    {
        var border = new FrameworkElementFactory(typeof(Border));
        border.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Control.BackgroundProperty));
        border.SetValue(Border.BorderBrushProperty, new TemplateBindingExtension(Control.BorderBrushProperty));
        border.SetValue(Border.BorderThicknessProperty, new TemplateBindingExtension(Control.BorderThicknessProperty));
        border.SetValue(Border.CornerRadiusProperty, new CornerRadius(3));
        border.SetValue(ClipToBoundsProperty, true);
        var presenter = new FrameworkElementFactory(typeof(ContentPresenter));
        presenter.SetValue(ContentPresenter.ContentProperty, new TemplateBindingExtension(ContentControl.ContentProperty));
        presenter.SetValue(FrameworkElement.MarginProperty, new TemplateBindingExtension(Control.PaddingProperty));
        border.AppendChild(presenter);
        var template = new ControlTemplate(typeof(Button)) { VisualTree = border };
        var pressed = new Trigger { Property = ButtonBase.IsPressedProperty, Value = true };
        pressed.Setters.Add(new Setter(OpacityProperty, 0.82d));
        template.Triggers.Add(pressed);
        return template;
    }

    /// <summary>
    /// Only width changes can alter the column count.
    /// </summary>
    private void OnThumbnailSizeChanged(object sender, SizeChangedEventArgs args)
    {
        if (args.WidthChanged)
        {
            UpdateTileLayout();
        }
    }

    /// <summary>
    /// Before the first layout, ActualWidth is 0, so 240 is assumed. Columns are ceil(width/120),
    /// and at least 2 when a hero tile exists. The hero sits at (0,0), and the slot loop skips
    /// every cell in its 2×2 block. Example: at width 300 there are 3 columns; the first member
    /// skips slots 0 and 1 and lands at column 2, row 0. The next skips 3 and 4 and lands at column
    /// 2, row 1, leaving slot at 6 and RowCount = max(2, 8/3) = 2.
    /// </summary>
    private void UpdateTileLayout()
    {
        var width = _thumbnails.ActualWidth > 0 ? _thumbnails.ActualWidth : 240;
        var hasHero = _tiles.Any(tile => AssetLibraryMosaicPanel.GetColumnSpan(tile) == 2);
        var columns = Math.Max(hasHero ? 2 : 1, (int)Math.Ceiling(width / 120));
        var slot = 0;
        foreach (var tile in _tiles)
        {
            if (AssetLibraryMosaicPanel.GetColumnSpan(tile) == 2)
            {
                AssetLibraryMosaicPanel.SetColumn(tile, 0);
                AssetLibraryMosaicPanel.SetRow(tile, 0);
                continue;
            }
            while (hasHero && slot / columns < 2 && slot % columns < 2) slot++;
            AssetLibraryMosaicPanel.SetColumn(tile, slot % columns);
            AssetLibraryMosaicPanel.SetRow(tile, slot / columns);
            slot++;
        }
        _thumbnails.ColumnCount = columns;
        _thumbnails.RowCount = Math.Max(hasHero ? 2 : 1, (slot + columns - 1) / columns);
    }

    /// <summary>
    /// The cover is filled first from the first candidate that loads; then members load one at a
    /// time, so tiles appear in member order. A member that fails to load gets no tile. Each await
    /// is followed by a check that stops at once after Dispose or cancellation.
    /// </summary>
    private async Task LoadThumbnailsAsync(IEnumerable<LocalAssetLibraryEntry> members, Image? cover, IEnumerable<LocalAssetLibraryEntry> coverCandidates, CancellationToken token)
    {
        if (cover is not null)
        {
            foreach (var candidate in coverCandidates)
            {
                var loaded = await LoadImageAsync(candidate, "AssetLibrary.Pack.CoverSource.", token, 432);
                if (_disposed || token.IsCancellationRequested)
                {
                    return;
                }
                if (loaded is not null)
                {
                    // The loaded image's Source and Tag are copied into the cover Image already on
                    // the grid instead of replacing that element.
                    cover.Source = loaded.Source;
                    cover.Tag = loaded.Tag;
                    break;
                }
            }
        }
        foreach (var entry in members)
        {
            var loaded = await LoadImageAsync(entry, "AssetLibrary.Pack.Thumbnail.", token);
            if (_disposed || token.IsCancellationRequested)
            {
                return;
            }
            if (loaded is not null)
            {
                AddTile(entry, loaded, "AssetLibrary.Pack.Item." + entry.AssetId, "Open asset: " + entry.Title);
            }
        }
    }

    /// <summary>
    /// Returns null when cancelled, when there is no preview, when the result is incomplete, or on
    /// the listed I/O, access, format, HTTP and timeout errors; other exception types are not
    /// caught here.
    /// </summary>
    private async Task<Image?> LoadImageAsync(LocalAssetLibraryEntry entry, string automationPrefix, CancellationToken token, int longestAxis = 216)
    {
        if (token.IsCancellationRequested || !HasImagePreview(entry))
        {
            return null;
        }
        try
        {
            var result = await _previewLoader(entry, longestAxis, token);
            // Checked again after the await because Dispose may have run while the preview loaded.
            if (_disposed || token.IsCancellationRequested || result.Image is null || string.IsNullOrWhiteSpace(result.SourcePath))
            {
                return null;
            }
            var image = new Image { Source = result.Image, Tag = result.SourcePath, Stretch = Stretch.UniformToFill, IsHitTestVisible = false };
            AutomationProperties.SetAutomationId(image, automationPrefix + entry.AssetId);
            AutomationProperties.SetName(image, entry.Title);
            return image;
        }
        catch (OperationCanceledException)
        {
            return null;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or NotSupportedException or HttpRequestException or TimeoutException)
        {
            return null;
        }
    }

    /// <summary>
    /// Running it twice does nothing. The flag is set before cancelling so continuations and clicks
    /// that run afterwards see it. The heading and captions stay in the panel; only the tiles are
    /// removed.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }
        _disposed = true;
        _loading.Cancel();
        _loading.Dispose();
        _thumbnails.SizeChanged -= OnThumbnailSizeChanged;
        _thumbnails.Children.Clear();
        _tiles.Clear();
    }
}
