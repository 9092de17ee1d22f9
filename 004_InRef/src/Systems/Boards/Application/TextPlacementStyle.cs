/*
 * Places new text items on a board using a style template kept per MainViewModel. For creates that
 * template lazily from theme-aware defaults and stores it in a ConditionalWeakTable, so it lives
 * as long as its owner without keeping the owner alive. CreateBoardItem builds a text item centred
 * on a world point at the given scale, then copies the template's text style onto it through
 * Apply. Changing the object returned by For changes how later text items are styled.
 */
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Media;
using InRef.Models;
using InRef.ViewModels;

namespace InRef.Systems.Boards.Application;

internal static class TextPlacementStyle
{
    private const double DefaultWidth = 320;
    private const double DefaultHeight = 80;

    internal static ImageItemViewModel For(MainViewModel owner)
    {
        ArgumentNullException.ThrowIfNull(owner);
        // GetValue creates the template only on the first request for this owner; later calls
        // return the same instance.
        return Styles.GetValue(owner, static _ => CreateDefault());
    }

    internal static ImageItemViewModel CreateBoardItem(MainViewModel owner, Point centerWorld, double placementScale, int z)
    {
        // The position is offset by half the scaled size so the item is centred on the point.
        // Example: centre (1000, 500) and scale 2 give X = 1000 − 320 = 680 and Y = 500 − 80 =
        // 420.
        var item = new ImageItemViewModel(
            string.Empty,
            new FileStamp(0, 0),
            (int)DefaultWidth,
            (int)DefaultHeight,
            false,
            false,
            false,
            null)
        {
            Kind = ImageItemViewModel.BoardObjectKind.Text,
            X = centerWorld.X - DefaultWidth * placementScale * 0.5,
            Y = centerWorld.Y - DefaultHeight * placementScale * 0.5,
            Z = z,
            Scale = placementScale
        };
        // Style is applied after construction, so template values override the constructor
        // defaults.
        Apply(For(owner), item);
        return item;
    }

    private static ImageItemViewModel CreateDefault()
    {
        var item = new ImageItemViewModel(
            string.Empty,
            new FileStamp(0, 0),
            (int)DefaultWidth,
            (int)DefaultHeight,
            false,
            false,
            false,
            null)
        {
            Kind = ImageItemViewModel.BoardObjectKind.Text,
            TextSize = 28,
            TextAlignment = TextAlignment.Center,
            NoteVerticalAlignment = VerticalAlignment.Center,
            TextAutoSize = true,
            TextBoxEnabled = false,
            TextColorArgb = ResolveThemeTextArgb()
        };
        // The outline colour is derived from the resolved text colour by that helper rather than
        // fixed.
        item.TextEffects.OutlineColorArgb = TextEffectStyle.CreateNegativeOutlineArgb(item.TextColorArgb);
        return item;
    }

    private static void Apply(ImageItemViewModel source, ImageItemViewModel target)
    {
        // The template's text is never copied; each new item starts empty.
        target.TextContent = string.Empty;
        target.TextSize = source.TextSize;
        target.TextAlignment = source.TextAlignment;
        target.NoteVerticalAlignment = source.NoteVerticalAlignment;
        target.TextFontFamilyName = source.TextFontFamilyName;
        target.TextFontSourcePath = source.TextFontSourcePath;
        target.TextFontAssetId = source.TextFontAssetId;
        target.TextColorArgb = source.TextColorArgb;
        target.TextBold = source.TextBold;
        target.TextItalic = source.TextItalic;
        target.TextUnderline = source.TextUnderline;
        target.TextStrikethrough = source.TextStrikethrough;
        // Auto-size is forced on and the text box off, whatever the template holds.
        target.TextAutoSize = true;
        target.TextBoxEnabled = false;
        // Effects go through a capture-and-apply step rather than sharing the template's effects
        // object.
        TextEffectStyleDto.Capture(source.TextEffects).ApplyTo(target.TextEffects);
    }

    private static uint ResolveThemeTextArgb()
    {
        try
        {
            // Only a solid-colour brush yields a colour; any other brush type, a missing
            // application, or a thrown exception falls through to the fixed fallback.
            if (System.Windows.Application.Current?.Resources["Brush.Text"] is SolidColorBrush brush)
            {
                var color = brush.Color;
                // Packs the channels as 0xAARRGGBB: alpha in the top byte, then red, green, blue.
                return ((uint)color.A << 24) | ((uint)color.R << 16) | ((uint)color.G << 8) | color.B;
            }
        }
        catch { }
        return 0xFFF2F2F2u;
    }

    /// <summary>
    /// Keyed by owner; when the MainViewModel is collected, its template becomes collectable as
    /// well.
    /// </summary>
    private static readonly ConditionalWeakTable<MainViewModel, ImageItemViewModel> Styles = new();
}
