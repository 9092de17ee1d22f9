/*
 * Hosts at most one preview element for the selected library entry, choosing it from the entry's
 * kind and the MaterialPreviewOnly mode. Changes to Entry, MaterialPreviewOnly and PreviewLoader,
 * and for pack or image entries changes to the Entries sequence or its collection notifications,
 * all funnel into Rebuild. Rebuild disposes the old content, decides the control's visibility and
 * builds a fresh font, brush, audio, material or pack preview. Content is built only while the
 * control is loaded and visible; unloading or hiding releases it, and loading or becoming visible
 * again rebuilds it. Pack previews report navigation through a bubbling routed event, and shared
 * static helpers create the text blocks, buttons and two-column metadata grid.
 */
using System;
using System.Collections.Specialized;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using InRef.Models.AssetLibrary;
using InRef.Services;
using InRef.Services.AssetLibrary;
using System.Threading;
using System.Threading.Tasks;

namespace InRef.Controls;

/// <summary>The single open-preview for built-in and saved assets.</summary>
public sealed class AssetLibraryDetailContent : ContentControl
{
    /// <summary>
    /// Any change rebuilds the preview for the new entry.
    /// </summary>
    public static readonly DependencyProperty EntryProperty =
        DependencyProperty.Register(nameof(Entry), typeof(LocalAssetLibraryEntry),
            typeof(AssetLibraryDetailContent), new PropertyMetadata(null, OnEntryChanged));
    /// <summary>
    /// The change handler moves the collection-change subscription from the old sequence to the new
    /// one.
    /// </summary>
    public static readonly DependencyProperty EntriesProperty =
        DependencyProperty.Register(nameof(Entries), typeof(IEnumerable<LocalAssetLibraryEntry>),
            typeof(AssetLibraryDetailContent), new PropertyMetadata(null, OnEntriesChanged));
    /// <summary>
    /// Shares the entry change handler, so toggling the mode rebuilds and can change both
    /// visibility and the preview type.
    /// </summary>
    public static readonly DependencyProperty MaterialPreviewOnlyProperty =
        DependencyProperty.Register(nameof(MaterialPreviewOnly), typeof(bool),
            typeof(AssetLibraryDetailContent), new PropertyMetadata(false, OnEntryChanged));

    /// <summary>
    /// Also rebuilds on change, so a newly created pack preview receives the current loader.
    /// </summary>
    public static readonly DependencyProperty PreviewLoaderProperty =
        DependencyProperty.Register(nameof(PreviewLoader), typeof(Func<LocalAssetLibraryEntry, int, CancellationToken, Task<LocalAssetLibraryPreviewResult>>),
            typeof(AssetLibraryDetailContent), new PropertyMetadata(null, OnEntryChanged));

    /// <summary>
    /// Bubbles, so ancestors can handle navigation requested from inside a pack preview.
    /// </summary>
    public static readonly RoutedEvent AssetNavigationRequestedEvent =
        EventManager.RegisterRoutedEvent(nameof(AssetNavigationRequested), RoutingStrategy.Bubble,
            typeof(EventHandler<AssetNavigationRequestedEventArgs>), typeof(AssetLibraryDetailContent));

    /// <summary>
    /// Set while Rebuild runs; it stops nested rebuilds, because Rebuild itself changes Visibility
    /// and Content, which can trigger the visibility handler and property callbacks.
    /// </summary>
    private bool _rebuilding;

    public event EventHandler<AssetNavigationRequestedEventArgs> AssetNavigationRequested
    {
        add => AddHandler(AssetNavigationRequestedEvent, value);
        remove => RemoveHandler(AssetNavigationRequestedEvent, value);
    }

    public AssetLibraryDetailContent()
    {
        HorizontalContentAlignment = HorizontalAlignment.Stretch;
        VerticalContentAlignment = VerticalAlignment.Stretch;
        Visibility = Visibility.Collapsed;
        AutomationProperties.SetAutomationId(this, "AssetLibrary.DetailContent");
        // Rebuild builds nothing before the control is loaded, so the first real build happens
        // here.
        Loaded += delegate { Rebuild(); };
        Unloaded += delegate { ReleaseContent(); };
        // The Content == null check avoids replacing a preview that already exists, and the
        // _rebuilding check skips visibility changes caused by Rebuild itself.
        IsVisibleChanged += delegate
        {
            // Release content completely when hidden and rebuild once it is visible again.
            if (IsVisible && Content == null && IsLoaded && !_rebuilding) Rebuild();
            else if (!IsVisible) ReleaseContent();
        };
    }

    public LocalAssetLibraryEntry Entry
    {
        get => (LocalAssetLibraryEntry)GetValue(EntryProperty);
        set => SetValue(EntryProperty, value);
    }

    public IEnumerable<LocalAssetLibraryEntry> Entries
    {
        get => (IEnumerable<LocalAssetLibraryEntry>)GetValue(EntriesProperty);
        set => SetValue(EntriesProperty, value);
    }

    /// <summary>True shows only the material preview; other asset kinds
    /// remain hidden in this mode.</summary>
    public bool MaterialPreviewOnly
    {
        get => (bool)GetValue(MaterialPreviewOnlyProperty);
        set => SetValue(MaterialPreviewOnlyProperty, value);
    }

    /// <summary>Optional on-demand preview loader passed to pack previews.</summary>
    public Func<LocalAssetLibraryEntry, int, CancellationToken, Task<LocalAssetLibraryPreviewResult>> PreviewLoader
    {
        get => (Func<LocalAssetLibraryEntry, int, CancellationToken, Task<LocalAssetLibraryPreviewResult>>)GetValue(PreviewLoaderProperty);
        set => SetValue(PreviewLoaderProperty, value);
    }

    /// <summary>
    /// Serves Entry, MaterialPreviewOnly and PreviewLoader alike; every change does a full rebuild.
    /// </summary>
    private static void OnEntryChanged(System.Windows.DependencyObject owner, DependencyPropertyChangedEventArgs args)
        => ((AssetLibraryDetailContent)owner).Rebuild();

    private static void OnEntriesChanged(DependencyObject owner, DependencyPropertyChangedEventArgs args)
    {
        var control = (AssetLibraryDetailContent)owner;
        // CollectionChangedEventManager holds weak subscriptions, so a long-lived collection does
        // not keep this control alive.
        if (args.OldValue is INotifyCollectionChanged oldValue)
            CollectionChangedEventManager.RemoveHandler(oldValue, control.OnEntriesCollectionChanged);
        if (args.NewValue is INotifyCollectionChanged newValue)
            CollectionChangedEventManager.AddHandler(newValue, control.OnEntriesCollectionChanged);
        // Only pack and image previews read Entries, and image visibility depends on related
        // entries, so other kinds ignore the change.
        if (control.Entry?.Kind is LocalAssetLibraryContentKind.AssetPack or LocalAssetLibraryContentKind.Image)
            control.Rebuild();
    }

    private void OnEntriesCollectionChanged(object? sender, NotifyCollectionChangedEventArgs args)
    {
        // Same kind filter as OnEntriesChanged: any add, remove or reset in the sequence rebuilds
        // only a pack or image preview.
        if (Entry?.Kind is LocalAssetLibraryContentKind.AssetPack or LocalAssetLibraryContentKind.Image)
            Rebuild();
    }

    /// <summary>
    /// Disposes the previous preview, decides visibility, then builds the new element only when the
    /// control is shown, loaded and visible.
    /// </summary>
    private void Rebuild()
    {
        if (_rebuilding) return;
        _rebuilding = true;
        try
        {
            // Releases first, so the old preview is disposed even when the new entry ends up
            // hidden.
            ReleaseContent();
            var entry = Entry;
            // Example: in MaterialPreviewOnly mode a Font entry is hidden. In normal mode an Image
            // entry shows only when HasRelatedPreviews finds related entries in Entries.
            bool show = MaterialPreviewOnly
                ? entry?.Kind is LocalAssetLibraryContentKind.Material
                : entry?.Kind is LocalAssetLibraryContentKind.AssetPack or
                                  LocalAssetLibraryContentKind.Font or
                                  LocalAssetLibraryContentKind.Brush or
                                  LocalAssetLibraryContentKind.Audio or
                                 LocalAssetLibraryContentKind.Material ||
                    (entry?.Kind == LocalAssetLibraryContentKind.Image &&
                     AssetLibraryPackPreview.HasRelatedPreviews(entry, Entries));
            // SetCurrentValue changes the value without replacing a binding or style setter on
            // Visibility.
            SetCurrentValue(VisibilityProperty, show ? Visibility.Visible : Visibility.Collapsed);
            // Visibility is decided even while unloaded or hidden; the Loaded and IsVisibleChanged
            // handlers finish the build later.
            if (!show || entry == null || !IsLoaded || !IsVisible) return;
            // A Material entry gets the full material preview in MaterialPreviewOnly mode and
            // otherwise the metadata panel. Pack and image entries share one preview that takes
            // the sibling entries, the navigation callback and the loader.
            FrameworkElement? detail = entry.Kind switch
            {
                LocalAssetLibraryContentKind.Font => CreateFontPreview(entry),
                LocalAssetLibraryContentKind.Brush => new AssetLibraryBrushPreview(
                    entry.BrushPreset, null, null, null),
                LocalAssetLibraryContentKind.Audio => new AssetLibraryAudioPreview(entry),
                LocalAssetLibraryContentKind.Material => MaterialPreviewOnly
                    ? new AssetLibraryMaterialPreview(entry)
                    : CreateMaterialDetails(entry),
                LocalAssetLibraryContentKind.AssetPack or LocalAssetLibraryContentKind.Image
                    => new AssetLibraryPackPreview(entry, Entries, RequestAssetNavigation, PreviewLoader),
                _ => null
            };
            Content = detail;
        }
        finally
        {
            // Runs even when building a preview throws, so later rebuilds are not blocked.
            _rebuilding = false;
        }
    }

    /// <summary>
    /// Handed to pack previews as a callback; it turns a selected entry into the routed event.
    /// </summary>
    private void RequestAssetNavigation(LocalAssetLibraryEntry entry)
        => RaiseEvent(new AssetNavigationRequestedEventArgs(AssetNavigationRequestedEvent, entry));

    private void ReleaseContent()
    {
        // Previews that hold resources implement IDisposable and are disposed before being
        // dropped.
        if (Content is IDisposable disposable) disposable.Dispose();
        Content = null;
    }

    /// <summary>Creates the compact metadata panel for a material entry.</summary>
    private static FrameworkElement CreateMaterialDetails(LocalAssetLibraryEntry entry)
    {
        var root = new StackPanel();
        AutomationProperties.SetAutomationId(root, "AssetLibrary.Material.Details");
        var material = entry.Material;
        var information = new Grid();
        // Wide layout: a fixed 92-unit label column and a star value column; ArrangeMetadataGrid
        // switches both widths when the panel is narrow.
        information.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(92) });
        information.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        AutomationProperties.SetAutomationId(information, "AssetLibrary.Material.Information");
        string size = entry.OriginalSizeLabel;
        // When material is null the lifted comparison is false, so no fallback is used. A
        // throwaway entry reuses OriginalSizeLabel's byte formatting for the installed total.
        if (string.IsNullOrWhiteSpace(size) && material?.TotalSizeBytes > 0)
        {
            size = new LocalAssetLibraryEntry { OriginalFileSizeBytes = material.TotalSizeBytes }.OriginalSizeLabel +
                   " (installed files)";
        }

        // Materials are square: Resolution supplies both width and height; otherwise the entry's
        // image pixel size is used.
        int resolution = material?.Resolution ?? entry.ImagePixelWidth;
        int height = material?.Resolution ?? entry.ImagePixelHeight;
        string originalName = !string.IsNullOrWhiteSpace(entry.OriginalFileName)
            ? entry.OriginalFileName : entry.FileName;
        bool zip = string.Equals(System.IO.Path.GetExtension(originalName), ".zip", StringComparison.OrdinalIgnoreCase);
        // Each call adds a label and then a value child, plus two auto rows, so the narrow layout
        // has one row per child. ArrangeMetadataGrid depends on labels having even child indexes.
        void AddRow(string label, string value, string id, string? detail = null)
        {
            information.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            information.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var labelBlock = Message(label);
            labelBlock.FontSize = 12;
            labelBlock.LineHeight = 19;
            labelBlock.SetResourceReference(TextBlock.ForegroundProperty, "Brush.TextMuted");
            // Empty or whitespace values display as "Not published".
            var valueBlock = Message(string.IsNullOrWhiteSpace(value) ? "Not published" : value);
            valueBlock.LineHeight = 19;
            if (!string.IsNullOrWhiteSpace(detail)) valueBlock.ToolTip = detail;
            AutomationProperties.SetAutomationId(valueBlock, "AssetLibrary.Material." + id);
            information.Children.Add(labelBlock);
            information.Children.Add(valueBlock);
        }
        AddRow("Creator", entry.Author, "Creator");
        // Pack is the only optional row; every other row is always added, possibly showing the
        // placeholder.
        if (material != null && !string.IsNullOrWhiteSpace(material.PackName))
            AddRow("Pack", material.PackName, "Pack");
        AddRow("Licence", entry.LicenceLabel, "Licence");
        AddRow("File size", size, "FileSize");
        AddRow("File", originalName, "FileName");
        // Example: Resolution 2048 gives "2048 × 2048 px"; a zero in either dimension shows the
        // placeholder.
        AddRow("Resolution", resolution > 0 && height > 0 ? $"{resolution} × {height} px" : string.Empty,
            "Resolution");
        // An upscaled flag wins over the comparison. Example: source 1024, Resolution 2048, not
        // upscaled gives "1024 × 1024 px · source artwork".
        string sourceResolution = material == null || material.SourceResolution <= 0 ? string.Empty
            : $"{material.SourceResolution} × {material.SourceResolution} px" +
              (material.IsUpscaled ? " · upscaled delivery" : material.SourceResolution == material.Resolution ? " · original resolution" : " · source artwork");
        AddRow("Source size", sourceResolution, "SourceResolution");
        // The provider name is shown, and DisplaySource becomes the tooltip.
        AddRow("Source", entry.ProviderDisplayName, "Source", entry.DisplaySource);
        // Invariant title casing turns "draft" into "Draft".
        AddRow("Status", material == null ? "Maps not installed locally" :
            System.Globalization.CultureInfo.InvariantCulture.TextInfo.ToTitleCase(material.Status), "Status");
        AddRow("Formats", material == null ? (zip ? "ZIP package" : entry.MimeType) :
            material.MapFormat + " maps · .inrefmaterial" + (zip ? " · ZIP package" : string.Empty), "Formats");
        AddRow("Maps", material == null ? "Available after installing the complete bundle" :
            "Colour · Roughness · Ambient occlusion · Normal · Height" +
            (!string.IsNullOrWhiteSpace(material.Settings.MetallicPath) ? " · Metallic" : string.Empty), "Maps");
        // Only the exact value "opengl" shows OpenGL; any other convention displays as DirectX.
        AddRow("Normals", material == null ? "Not available locally" :
            material.NormalConvention == "opengl" ? "OpenGL +Y" : "DirectX −Y", "Normals");
        // Infinite width forces the wide layout first; later width changes re-arrange the grid.
        ArrangeMetadataGrid(information, double.PositiveInfinity);
        information.SizeChanged += (_, sizeArgs) =>
        {
            if (sizeArgs.WidthChanged) ArrangeMetadataGrid(information, sizeArgs.NewSize.Width);
        };
        root.Children.Add(information);
        // Entries without installed material data get no verification warning.
        if (material == null) return root;
        // A draft status takes precedence over the seam message, even when the material is also
        // not seamless.
        if (material.Status == "draft" || !material.IsSeamless)
        {
            var warning = Message(material.Status == "draft"
                ? "Draft source set. Repeat seams, map alignment and normal-map quality require verification."
                : "Repeat seams have not been verified.");
            warning.Margin = new Thickness(0, 8, 0, 0);
            warning.FontSize = 11;
            warning.SetResourceReference(TextBlock.ForegroundProperty, "Brush.TextMuted");
            root.Children.Add(warning);
        }
        return root;
    }

    /// <summary>
    /// Below 240 units each label stacks above its value. Example: child 3, the second row's value,
    /// goes to row 1, column 1 when wide, and to row 3, column 0, spanning both columns when
    /// narrow.
    /// </summary>
    internal static void ArrangeMetadataGrid(Grid information, double width)
    {
        bool narrow = width < 240;
        information.ColumnDefinitions[0].Width = narrow ? new GridLength(1, GridUnitType.Star) : new GridLength(92);
        // The value column collapses to zero when narrow, since every child then spans from column
        // 0.
        information.ColumnDefinitions[1].Width = narrow ? new GridLength(0) : new GridLength(1, GridUnitType.Star);
        for (int index = 0; index < information.Children.Count; index++)
        {
            var child = (FrameworkElement)information.Children[index];
            bool labelInBlock = index % 2 == 0;
            Grid.SetRow(child, narrow ? index : index / 2);
            Grid.SetColumn(child, narrow ? 0 : index % 2);
            Grid.SetColumnSpan(child, narrow ? 2 : 1);
            // Narrow layout spaces labels 2 from their values and values 12 from the next label;
            // wide layout puts 12 between label and value and 10 under each row.
            child.Margin = narrow
                ? new Thickness(0, 0, 0, labelInBlock ? 2 : 12)
                : new Thickness(0, 0, labelInBlock ? 12 : 0, 10);
        }
    }

    /// <summary>Creates a proper in-page font specimen through the shared reconciled resolver.</summary>
    private static FrameworkElement CreateFontPreview(LocalAssetLibraryEntry entry)
    {
        // A specimen needs a family name and either an installed font or an existing source file;
        // otherwise only a message is shown.
        if (string.IsNullOrWhiteSpace(entry.FontFamilyName) || (!FontFamilyCatalog.IsInstalled(entry.FontFamilyName) && !System.IO.File.Exists(entry.FontSourcePath)))
            return Message("An editable specimen will be available when this font is installed.");

        var root = new StackPanel();
        var controls = new DockPanel { Margin = new Thickness(0, 0, 0, 8) };
        // Starts at "36 px" to match the slider's and the specimen's initial size of 36.
        var sizeLabel = Message("36 px");
        sizeLabel.Width = 48;
        sizeLabel.TextAlignment = TextAlignment.Center;
        DockPanel.SetDock(sizeLabel, Dock.Right);
        controls.Children.Add(sizeLabel);
        controls.Children.Add(Message("Try this font"));
        root.Children.Add(controls);

        // An editable TextBox, so users can type their own text; MaxLength caps it at 8192
        // characters.
        var specimen = new TextBox
        {
            Text = "The quick brown fox jumps over the lazy dog.\nAa Bb Cc 0123456789",
            FontFamily = FontFamilyCatalog.Resolve(entry.FontFamilyName,
                entry.FontSourcePath, entry.AssetId), FontSize = 36, MinHeight = 164,
            MaxHeight = 260, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Padding = new Thickness(12),
            MaxLength = 8192
        };
        AutomationProperties.SetAutomationId(specimen, "AssetLibrary.Font.Specimen");
        AutomationProperties.SetName(specimen, "Type to preview " + entry.FontFamilyName);
        root.Children.Add(specimen);

        // Size is limited to 12–96 and starts at 36.
        var size = new Slider { Minimum = 12, Maximum = 96, Value = 36, Margin = new Thickness(0, 10, 0, 0) };
        AutomationProperties.SetAutomationId(size, "AssetLibrary.Font.Size");
        AutomationProperties.SetName(size, "Font preview size");
        // Keeps the specimen size and the label in step; the "0" format rounds, so 47.6 shows as
        // "48 px".
        size.ValueChanged += (_, _) =>
        {
            specimen.FontSize = size.Value;
            sizeLabel.Text = $"{size.Value:0} px";
        };
        root.Children.Add(size);
        return root;
    }

    internal static TextBlock Message(string text)
    {
        var block = new TextBlock
        {
            Text = text, FontSize = 13, TextWrapping = TextWrapping.Wrap
        };
        // A resource reference, so the text follows later changes to the "Brush.Text" resource.
        block.SetResourceReference(TextBlock.ForegroundProperty, "Brush.Text");
        return block;
    }

    internal static Button Action(string text, string automationId)
    {
        var button = new Button
        {
            Content = text, MinHeight = 30, Padding = new Thickness(12, 4, 12, 4)
        };
        AutomationProperties.SetAutomationId(button, automationId);
        // The automation name is the visible text, so the button's label and its accessible name
        // stay identical.
        AutomationProperties.SetName(button, text);
        return button;
    }
}
