/*
 * Holds the object-kind and shape enums plus the stroke, icon-tint, text, code-block, note and
 * text-box settings of a board item. Setters first normalize or clamp their input, then store it
 * through SetField, and in most cases only a real change raises notifications for the properties
 * derived from it and drops the cached brushes so they are rebuilt on the next read. A solid icon
 * color and that slot's gradient list exclude each other, which is why ApplyIconTintState sets
 * colors before gradients. Text edits remap hyperlink spans against the old text before the new
 * text is stored.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Media;
using InRef.Foundation;
using InRef.Models;
using InRef.Services;

namespace InRef.ViewModels;

public sealed partial class ImageItemViewModel : ObservableObject
{
    /// <summary>
    /// Values are explicit and start at 1, so a zero (default) value is not a named kind. Each
    /// number must keep its meaning once written.
    /// </summary>
    public enum BoardObjectKind : byte
    {
        Image = 1,
        Text = 2,
        Empty = 3,
        Frame = 4,
        FlowBox = 5,
        Group = 6,
        Note = 7,
        Stroke = 8,
        Icon = 9,
        Folder = 10,
        Shape = 11,
        Video = 12,
        Model = 13,
        Table = 14,
        Audio = 15,
        Interactive = 16,
        Gauge = 17,
        // Kinds that renderers, checks and loaders test for but no creation path in this version
        // makes; they take the next free numbers so no saved kind changes meaning.
        BrushStroke = 18,
        Camera = 19,
        Chart = 20,
        CodeBlock = 21,
        Container = 22,
        Drawing3D = 23,
        EmbeddedFile = 24,
        Emoji = 25,
        FrameSet = 26,
        MlFrame = 27,
        Model3D = 28,
        Pdf = 29,
        TableCell = 30,
        TableColumn = 31,
        VectorPath = 32
    }

    /// <summary>
    /// Carries the resolved preview source together with its compact-package flag. As a readonly
    /// record struct it compares by value.
    /// </summary>
    public readonly record struct ResolvedOverviewPreviewSource(
        string Source,
        bool IsCompactEmbeddedPackagePreview);

    /// <summary>
    /// Maps an image identity (path, file stamp, pixel size, max texture size) to an Id. Record
    /// equality compares every tuple element and the Id.
    /// </summary>
    private sealed record PyramidIdentityCache((
        string AbsolutePath,
        FileStamp SourceStamp,
        int Width,
        int Height,
        int MaxTextureSize) Identity, string Id);
    /// <summary>
    /// Rectangle is 0, so a default value is the rectangle shape.
    /// </summary>
    public enum FlowBoxShapeKind : byte
    {
        Rectangle = 0,
        Rounded = 1,
        Pill = 2,
        Diamond = 3,
        Parallelogram = 4,
        Hexagon = 5,
        Document = 6,
        Circle = 7
    }

    /// <summary>
    /// Scale is 0 and is therefore the default style.
    /// </summary>
    public enum GaugeStyleKind : byte
    {
        Scale = 0,
        Steps = 1,
        Dial = 2
    }

    /// <summary>
    /// 分组框成员收编时的包围几何：方形矩形 / 圆形椭圆 / 多边形。
    /// </summary>
    public enum GroupShapeKind : byte
    {
        Square = 0,
        Circle = 1,
        Polygon = 2,
    }

    /// <summary>
    /// A null backing field means no kind was ever set. In that case the getter derives the kind
    /// from the stroke color as an older file would.
    /// </summary>
    public PenStrokeInkKind StrokeInkKind
    {
        get => _strokeInkKind ?? ResolveStrokeInkKind(null, StrokeColorArgb);
        set
        {
            // Any value other than Highlighter is stored as Pen, so only two kinds can ever be
            // held.
            var normalized = value == PenStrokeInkKind.Highlighter
                ? PenStrokeInkKind.Highlighter
                : PenStrokeInkKind.Pen;
            // The early return applies only when a kind is already stored. Setting the kind the
            // getter currently derives from color still stores it and raises, which pins it so
            // later color edits no longer change it.
            if (_strokeInkKind is { } current && current == normalized)
            {
                return;
            }

            _strokeInkKind = normalized;
            Raise(nameof(StrokeInkKind));
        }
    }

    /// <summary>
    /// 旧图兼容：缺 kind 时，RGB 为 FFE34D 且 alpha 不超过 0x70 的颜色按荧光笔，其余按普通笔。
    /// kind 显式给出时优先于颜色。
    /// </summary>
    public static PenStrokeInkKind ResolveStrokeInkKind(byte? persistedKind, uint colorArgb)
    {
        // Only a stored 1 means highlighter. Any other stored byte, such as 0 or 2, falls to Pen
        // below.
        if ((int?)persistedKind == 1)
        {
            return PenStrokeInkKind.Highlighter;
        }

        if (persistedKind != null)
        {
            return PenStrokeInkKind.Pen;
        }

        // Example: 0x70FFE34D has low 24 bits FFE34D and alpha 0x70, so it is Highlighter.
        // 0x71FFE34D and 0xFFFFE34D give Pen.
        return (colorArgb & 0x00FFFFFFu) == 0x00FFE34Du && (colorArgb >> 24) <= 0x70u
            ? PenStrokeInkKind.Highlighter
            : PenStrokeInkKind.Pen;
    }

    /// <summary>
    /// 已完成笔迹点列的显示方式：false 保留自由手绘曲线（序列化缺失按此，旧档不变），
    /// true 把首尾两点拉成一条直线。点列权威不变，可随时无损切换回曲线。
    /// </summary>
    public bool StrokeStraightLine
    {
        get => _strokeStraightLine;
        set => SetField(ref _strokeStraightLine, value);
    }

    public string? IconCatalogId
    {
        get => _iconCatalogId;
        set
        {
            // Blank input is stored as null, and other input is trimmed, so " a " and "a" count as
            // the same id.
            var normalized = string.IsNullOrWhiteSpace(value) ? null : value.Trim();
            if (SetField(ref _iconCatalogId, normalized))
            {
                Raise(nameof(DisplayName));
            }
        }
    }

    public uint IconPrimaryColorArgb
    {
        get => _iconPrimaryColorArgb;
        set
        {
            // Alpha is forced to 0xFF and RGB is kept. For example 0x80123456 becomes 0xFF123456.
            value = 0xFF000000u | (value & 0x00FFFFFFu);
            var changed = SetField(ref _iconPrimaryColorArgb, value);
            var hadGradient = _iconPrimaryGradientArgb.Count > 0;
            // Even when the color is unchanged, an existing gradient is still cleared. Assigning
            // the current color is therefore enough to replace a gradient with a flat fill.
            if (!changed && !hadGradient)
            {
                return;
            }

            _iconPrimaryGradientArgb.Clear();
            // The cached brush is dropped so the next read of IconPrimaryColorBrush builds it from
            // the new state.
            _iconPrimaryColorBrush = null;
            Raise(nameof(IconPrimaryColorBrush));
            Raise(nameof(IconPrimaryGradientArgb));
            Raise(nameof(HasIconPrimaryGradient));
            Raise(nameof(IconTintPalette));
        }
    }

    public uint IconSecondaryColorArgb
    {
        get => _iconSecondaryColorArgb;
        set
        {
            // Same rule as the primary slot: alpha is forced opaque, and a solid assignment clears
            // this slot's gradient.
            value = 0xFF000000u | (value & 0x00FFFFFFu);
            var changed = SetField(ref _iconSecondaryColorArgb, value);
            var hadGradient = _iconSecondaryGradientArgb.Count > 0;
            if (!changed && !hadGradient)
            {
                return;
            }

            _iconSecondaryGradientArgb.Clear();
            _iconSecondaryColorBrush = null;
            Raise(nameof(IconSecondaryColorBrush));
            Raise(nameof(IconSecondaryGradientArgb));
            Raise(nameof(HasIconSecondaryGradient));
            Raise(nameof(IconTintPalette));
        }
    }

    public uint IconTertiaryColorArgb
    {
        get => _iconTertiaryColorArgb;
        set
        {
            // Same rule as the primary slot, applied to the tertiary color and gradient.
            value = 0xFF000000u | (value & 0x00FFFFFFu);
            var changed = SetField(ref _iconTertiaryColorArgb, value);
            var hadGradient = _iconTertiaryGradientArgb.Count > 0;
            if (!changed && !hadGradient)
            {
                return;
            }

            _iconTertiaryGradientArgb.Clear();
            _iconTertiaryColorBrush = null;
            Raise(nameof(IconTertiaryColorBrush));
            Raise(nameof(IconTertiaryGradientArgb));
            Raise(nameof(HasIconTertiaryGradient));
            Raise(nameof(IconTintPalette));
        }
    }

    public IReadOnlyList<uint> IconPrimaryGradientArgb => _iconPrimaryGradientArgb;
    /// <summary>
    /// A gradient counts only with two or more entries. The color setters, though, clear the list
    /// when it holds any entry.
    /// </summary>
    public bool HasIconPrimaryGradient => _iconPrimaryGradientArgb.Count >= 2;
    public IReadOnlyList<uint> IconSecondaryGradientArgb => _iconSecondaryGradientArgb;
    public bool HasIconSecondaryGradient => _iconSecondaryGradientArgb.Count >= 2;
    public IReadOnlyList<uint> IconTertiaryGradientArgb => _iconTertiaryGradientArgb;
    public bool HasIconTertiaryGradient => _iconTertiaryGradientArgb.Count >= 2;

    /// <summary>
    /// Passes this slot's backing list, its brush-cache field by ref, and the names to raise, so
    /// one routine serves all three slots.
    /// </summary>
    public void SetIconPrimaryGradient(IEnumerable<uint>? values)
        => SetIconGradient(_iconPrimaryGradientArgb, values, ref _iconPrimaryColorBrush,
            nameof(IconPrimaryGradientArgb), nameof(HasIconPrimaryGradient), nameof(IconPrimaryColorBrush));

    public void SetIconSecondaryGradient(IEnumerable<uint>? values)
        => SetIconGradient(_iconSecondaryGradientArgb, values, ref _iconSecondaryColorBrush,
            nameof(IconSecondaryGradientArgb), nameof(HasIconSecondaryGradient), nameof(IconSecondaryColorBrush));

    public void SetIconTertiaryGradient(IEnumerable<uint>? values)
        => SetIconGradient(_iconTertiaryGradientArgb, values, ref _iconTertiaryColorBrush,
            nameof(IconTertiaryGradientArgb), nameof(HasIconTertiaryGradient), nameof(IconTertiaryColorBrush));

    public bool IconIsMonochrome
    {
        get => _iconIsMonochrome;
        set
        {
            // Only the palette depends on this flag, because the per-slot brushes ignore it.
            if (!SetField(ref _iconIsMonochrome, value))
            {
                return;
            }

            Raise(nameof(IconTintPalette));
        }
    }

    public uint IconMonoColorArgb
    {
        get => _iconMonoColorArgb;
        set
        {
            // Mono color goes through IconVectorArtwork.NormalizeMono before comparison, so input
            // that normalizes to the stored value raises nothing.
            value = IconVectorArtwork.NormalizeMono(value);
            if (!SetField(ref _iconMonoColorArgb, value))
            {
                return;
            }

            _iconMonoColorBrush = null;
            Raise(nameof(IconMonoColorBrush));
            Raise(nameof(IconMonoIsBlack));
            Raise(nameof(IconMonoIsWhite));
            Raise(nameof(IconTintPalette));
        }
    }

    [JsonIgnore]
    public Brush IconPrimaryColorBrush =>
        _iconPrimaryColorBrush ??= IconVectorArtwork.GetBrush(IconPrimaryColorArgb, IconPrimaryGradientArgb);

    [JsonIgnore]
    public Brush IconSecondaryColorBrush =>
        _iconSecondaryColorBrush ??= IconVectorArtwork.GetBrush(IconSecondaryColorArgb, IconSecondaryGradientArgb);

    [JsonIgnore]
    public Brush IconTertiaryColorBrush =>
        _iconTertiaryColorBrush ??= IconVectorArtwork.GetBrush(IconTertiaryColorArgb, IconTertiaryGradientArgb);

    [JsonIgnore]
    public Brush IconMonoColorBrush =>
        _iconMonoColorBrush ??= IconVectorArtwork.GetBrush(IconMonoColorArgb);

    /// <summary>
    /// These exact comparisons run on the normalized value and are re-raised whenever the mono
    /// color changes.
    /// </summary>
    [JsonIgnore]
    public bool IconMonoIsBlack => IconMonoColorArgb == 0xFF000000u;

    [JsonIgnore]
    public bool IconMonoIsWhite => IconMonoColorArgb == 0xFFFFFFFFu;

    [JsonIgnore]
    public IconTintPalette IconTintPalette => new(
        IconPrimaryColorArgb,
        IconSecondaryColorArgb,
        IconTertiaryColorArgb,
        IconIsMonochrome,
        IconMonoColorArgb,
        IconPrimaryGradientArgb,
        IconSecondaryGradientArgb,
        IconTertiaryGradientArgb);

    /// <summary>
    /// Looks up the catalog entry for the current IconCatalogId and applies its defaults with no
    /// gradients. The color assignments inside already empty any gradient lists.
    /// </summary>
    public void ResetIconTintToCatalogDefaults()
    {
        var defaults = IconVectorArtwork.GetDefaultPalette(EmojiCatalog.FindById(IconCatalogId));
        ApplyIconTintState(
            defaults.PrimaryArgb,
            defaults.SecondaryArgb,
            defaults.TertiaryArgb,
            defaults.IsMonochrome,
            defaults.MonoArgb);
    }

    /// <summary>
    /// A null argument falls back to the catalog default for that field. Solid colors are set first
    /// because their setters clear gradients; setting gradients before them would wipe the
    /// gradients just applied.
    /// </summary>
    public void ApplyIconTintState(
        uint? primaryArgb,
        uint? secondaryArgb,
        uint? tertiaryArgb,
        bool? isMonochrome,
        uint? monoArgb,
        IEnumerable<uint>? primaryGradientArgb = null,
        IEnumerable<uint>? secondaryGradientArgb = null,
        IEnumerable<uint>? tertiaryGradientArgb = null)
    {
        // Defaults are fetched even when every argument is supplied.
        var defaults = IconVectorArtwork.GetDefaultPalette(EmojiCatalog.FindById(IconCatalogId));
        IconPrimaryColorArgb = primaryArgb ?? defaults.PrimaryArgb;
        IconSecondaryColorArgb = secondaryArgb ?? defaults.SecondaryArgb;
        IconTertiaryColorArgb = tertiaryArgb ?? defaults.TertiaryArgb;
        SetIconPrimaryGradient(primaryGradientArgb);
        SetIconSecondaryGradient(secondaryGradientArgb);
        SetIconTertiaryGradient(tertiaryGradientArgb);
        // The mono color is set before the monochrome flag, so the palette raised by the flag
        // already reflects the new mono color.
        IconMonoColorArgb = monoArgb ?? defaults.MonoArgb;
        IconIsMonochrome = isMonochrome ?? defaults.IsMonochrome;
    }

    private void SetIconGradient(
        List<uint> target,
        IEnumerable<uint>? values,
        ref Brush? cachedBrush,
        string gradientPropertyName,
        string hasGradientPropertyName,
        string brushPropertyName)
    {
        // The incoming values are normalized and compared with the live list, so an equal sequence
        // leaves the list untouched and raises nothing.
        var normalized = IconVectorArtwork.NormalizeGradient(values);
        if (ColorGradientPaint.SequenceEquals(target, normalized))
        {
            return;
        }

        // The backing list is mutated in place, so the read-only views returned by the gradient
        // properties see the new entries.
        target.Clear();
        // When normalization yields null, the list stays empty and Has*Gradient becomes false.
        if (normalized is not null)
        {
            target.AddRange(normalized);
        }

        // The write goes through ref, so it resets the matching slot's cache field in the object.
        cachedBrush = null;
        Raise(gradientPropertyName);
        Raise(hasGradientPropertyName);
        Raise(brushPropertyName);
        Raise(nameof(IconTintPalette));
    }

    public string TextContent
    {
        get => _textContent;
        set
        {
            // Null is stored as an empty string, so TextContent is never null.
            var normalized = value ?? string.Empty;
            // 超链接范围保存的是字符÷含内嵌换行的原文档索引：先按改前/改后
            // 共同前后缀推导插入、删除和替换后的锚点，再落盘改后文本，确保
            // 重新排版只按新坐标投影，不会按旧索引把链接贴到错误字符上。
            var adjustedHyperlinks = TextHyperlinkService.AdjustForTextChange(
                _textContent,
                normalized,
                _textHyperlinks);
            // The adjusted spans are applied only when the text really changed, so reassigning the
            // same text leaves hyperlinks as they were.
            if (SetField(ref _textContent, normalized))
            {
                // This runs after the field update, so TextHyperlinks normalizes the spans against
                // the new text.
                TextHyperlinks = adjustedHyperlinks;
                // Editing an icon's text drops its catalog id. The field is written directly and
                // IconCatalogId is raised by hand.
                if (Kind == BoardObjectKind.Icon && _iconCatalogId != null)
                {
                    _iconCatalogId = null;
                    Raise(nameof(IconCatalogId));
                }
                Raise(nameof(DisplayName));
                Raise(nameof(HasCodeContent));
            }
        }
    }

    /// <summary>
    /// 文字对象的专用模式开关。普通文字与代码块共用 Kind=Text，不新增对象类型。
    /// </summary>
    public bool IsCodeBlock
    {
        // Reports false for any non-Text kind even when the stored flag is true. The setter
        // compares the raw field, so it can store and raise while the getter still reads false.
        get => Kind == BoardObjectKind.Text && _isCodeBlock;
        set
        {
            if (!SetField(ref _isCodeBlock, value))
            {
                return;
            }

            Raise(nameof(IsRegularText));
            Raise(nameof(HasCodeContent));
            Raise(nameof(KindLabel));
            Raise(nameof(DisplayName));
        }
    }

    public bool IsRegularText => Kind == BoardObjectKind.Text && !_isCodeBlock;
    /// <summary>
    /// True only for a code block with non-empty text; whitespace-only text still counts as
    /// content.
    /// </summary>
    public bool HasCodeContent => IsCodeBlock && !string.IsNullOrEmpty(TextContent);

    /// <summary>
    /// 代码块语言 id；null 表示按内容自动识别。纯文字不会消费该字段。
    /// </summary>
    public string? CodeLanguage
    {
        get => _codeLanguage;
        set
        {
            // The id is normalized before comparison, so input that normalizes to the current id
            // raises nothing.
            if (!SetField(ref _codeLanguage,
                    CodeSyntaxHighlighter.NormalizeLanguage(value)))
            {
                return;
            }

            Raise(nameof(CodeLanguageDisplayName));
            Raise(nameof(DisplayName));
        }
    }

    public string CodeLanguageDisplayName => CodeSyntaxHighlighter.GetDisplayName(CodeLanguage);

    /// <summary>
    /// 字符级文字超链接范围，直接持久化在文字对象本体上；为空时保持旧档兼容。
    /// </summary>
    public IReadOnlyList<TextHyperlinkSpan> TextHyperlinks
    {
        get => _textHyperlinks;
        set
        {
            // Spans are normalized against the current text. The normalized list is always stored,
            // but a notification is raised only when it differs element by element from the
            // previous one.
            var normalized = TextHyperlinkService.NormalizeSpans(_textContent, value);
            var changed = !_textHyperlinks.SequenceEqual(normalized);
            _textHyperlinks = normalized;
            if (changed)
            {
                Raise(nameof(TextHyperlinks));
            }
        }
    }

    public bool TextAutoSize
    {
        get => _textAutoSize;
        set => SetField(ref _textAutoSize, value);
    }

    public string? NoteText
    {
        get => _noteText;
        set
        {
            if (SetField(ref _noteText, value))
            {
                Raise(nameof(NoteTitleText));
            }
        }
    }

    [JsonIgnore]
    public string NoteTitleText
    {
        // Falls back to Name, then "Note", only while NoteText is null. An empty NoteText shows as
        // empty.
        get => NoteText ?? (string.IsNullOrWhiteSpace(Name) ? "Note" : Name);
        set
        {
            // The setter turns null into an empty string, so after any assignment the getter stops
            // falling back to Name.
            NoteText = value ?? string.Empty;
        }
    }

    public double TextSize
    {
        get => _textSize;
        // Values are limited to 6 through 4096; for example 2 is stored as 6 and 5000 as 4096.
        set => SetField(ref _textSize, Math.Clamp(value, 6, 4096));
    }

    public TextAlignment TextAlignment
    {
        get => _textAlignment;
        set => SetField(ref _textAlignment, value);
    }

    public bool NoteAutoFitText
    {
        get => _noteAutoFitText;
        set => SetField(ref _noteAutoFitText, value);
    }

    public VerticalAlignment NoteVerticalAlignment
    {
        get => _noteVerticalAlignment;
        // Only Top, Center and Bottom are kept, and Stretch becomes Top.
        set => SetField(ref _noteVerticalAlignment,
            value is VerticalAlignment.Top or VerticalAlignment.Center or VerticalAlignment.Bottom
                ? value
                : VerticalAlignment.Top);
    }

    public string? TextFontSourcePath
    {
        get => _textFontSourcePath;
        set
        {
            // Blank paths become null and others are trimmed; each of the three font inputs raises
            // TextFontFamily.
            var normalized = string.IsNullOrWhiteSpace(value) ? null : value.Trim();
            if (SetField(ref _textFontSourcePath, normalized))
            {
                Raise(nameof(TextFontFamily));
            }
        }
    }

    public string? TextFontFamilyName
    {
        get => _textFontFamilyName;
        set
        {
            var normalized = FontFamilyCatalog.NormalizeFamilyName(value);
            if (SetField(ref _textFontFamilyName, normalized))
            {
                Raise(nameof(TextFontFamily));
            }
        }
    }

    public string? TextFontAssetId
    {
        get => _textFontAssetId;
        set
        {
            var normalized = string.IsNullOrWhiteSpace(value) ? null : value.Trim();
            if (SetField(ref _textFontAssetId, normalized))
            {
                Raise(nameof(TextFontFamily));
            }
        }
    }

    [JsonIgnore]
    public FontFamily TextFontFamily
        => FontFamilyCatalog.Resolve(TextFontFamilyName, TextFontSourcePath, TextFontAssetId);

    public uint TextColorArgb
    {
        get => _textColorArgb;
        set
        {
            // The value goes through ForceOpaqueRgb before comparison, and only that result is
            // stored.
            value = ForceOpaqueRgb(value);
            if (SetField(ref _textColorArgb, value))
            {
                _textColorBrush = null;
                Raise(nameof(TextColorHex));
                Raise(nameof(TextColorBrush));
            }
        }
    }

    public string TextColorHex
    {
        get => ColorUtil.ToHex(ArgbToColor(TextColorArgb), true);
        set
        {
            // Text that cannot be parsed is ignored, and the color keeps its old value.
            if (TryParseArgbHex(value, out var argb))
            {
                TextColorArgb = ForceOpaqueRgb(argb);
            }
        }
    }

    /// <summary>
    /// Built lazily and cached until TextColorArgb changes.
    /// </summary>
    public Brush TextColorBrush => _textColorBrush ??= CreateBrush(TextColorArgb);

    public bool TextBold
    {
        get => _textBold;
        set => SetField(ref _textBold, value);
    }

    public bool TextItalic
    {
        get => _textItalic;
        set => SetField(ref _textItalic, value);
    }

    public bool TextUnderline
    {
        get => _textUnderline;
        set => SetField(ref _textUnderline, value);
    }

    public bool TextStrikethrough
    {
        get => _textStrikethrough;
        set => SetField(ref _textStrikethrough, value);
    }

    public bool TextBoxEnabled
    {
        get => _textBoxEnabled;
        set => SetField(ref _textBoxEnabled, value);
    }

    public ShapePresetKind TextBoxShape
    {
        get => _textBoxShape;
        set
        {
            // Any byte value above 11 is replaced by RoundedRectangle; for example 12 is stored as
            // RoundedRectangle.
            if (SetField(ref _textBoxShape, (byte)value <= 11
                    ? value
                    : ShapePresetKind.RoundedRectangle))
            {
                Raise(nameof(TextBoxShapeIndex));
            }
        }
    }

    public int TextBoxShapeIndex
    {
        get => (int)TextBoxShape;
        // The int is cast to byte first. In an unchecked context 256 wraps to 0, and -1 wraps to
        // 255 and then becomes RoundedRectangle.
        set => TextBoxShape = (ShapePresetKind)(byte)value;
    }

    public uint TextBoxBorderArgb
    {
        get => _textBoxBorderArgb;
        set
        {
            // Unlike the text color, the border color keeps the alpha it is given.
            if (SetField(ref _textBoxBorderArgb, value))
            {
                _textBoxBorderBrush = null;
                Raise(nameof(TextBoxBorderHex));
                Raise(nameof(TextBoxBorderBrush));
            }
        }
    }

    public string TextBoxBorderHex
    {
        // Written as eight uppercase hex digits with alpha first; for example 0x80FF0000 gives
        // "#80FF0000".
        get => $"#{TextBoxBorderArgb:X8}";
        set
        {
            if (TryParseArgbHex(value, out var argb))
            {
                TextBoxBorderArgb = argb;
            }
        }
    }

    public Brush TextBoxBorderBrush => _textBoxBorderBrush ??= CreateBrush(TextBoxBorderArgb);

    public uint TextBoxFillArgb
    {
        get => _textBoxFillArgb;
        set
        {
            // As with the border, alpha is kept and the cached brush is rebuilt on the next read.
            if (SetField(ref _textBoxFillArgb, value))
            {
                _textBoxFillBrush = null;
                Raise(nameof(TextBoxFillHex));
                Raise(nameof(TextBoxFillBrush));
            }
        }
    }

    public TableCellFillKind TextBoxFillKind
    {
        get => _textBoxFillKind;
        // Only byte values 1 through 5 are kept. 0 and anything above 5 become Solid.
        set => SetField(
            ref _textBoxFillKind,
            (byte)value is >= 1 and <= 5
                ? value
                : TableCellFillKind.Solid);
    }

    public uint TextBoxFillSecondaryArgb
    {
        get => _textBoxFillSecondaryArgb;
        set
        {
            // Same rules as the primary fill: alpha is kept, and the cached brush is dropped on
            // change.
            if (SetField(ref _textBoxFillSecondaryArgb, value))
            {
                _textBoxFillSecondaryBrush = null;
                Raise(nameof(TextBoxFillSecondaryHex));
                Raise(nameof(TextBoxFillSecondaryBrush));
            }
        }
    }

    public string TextBoxFillSecondaryHex
    {
        get => $"#{TextBoxFillSecondaryArgb:X8}";
        set
        {
            if (TryParseArgbHex(value, out var argb))
            {
                TextBoxFillSecondaryArgb = argb;
            }
        }
    }

    public Brush TextBoxFillSecondaryBrush =>
        _textBoxFillSecondaryBrush ??= CreateBrush(TextBoxFillSecondaryArgb);

    public string TextBoxFillHex
    {
        get => $"#{TextBoxFillArgb:X8}";
        set
        {
            if (TryParseArgbHex(value, out var argb))
            {
                TextBoxFillArgb = argb;
            }
        }
    }

    public Brush TextBoxFillBrush => _textBoxFillBrush ??= CreateBrush(TextBoxFillArgb);

    public double TextBoxThicknessPx
    {
        get => _textBoxThicknessPx;
        // Thickness is limited to 0 through 20 pixels, corner radius to 0 through 64, and padding
        // to 0 through 256.
        set => SetField(ref _textBoxThicknessPx, Math.Clamp(value, 0, 20));
    }

    public double TextBoxCornerRadiusPx
    {
        get => _textBoxCornerRadiusPx;
        set => SetField(ref _textBoxCornerRadiusPx, Math.Clamp(value, 0, 64));
    }

    public double TextBoxPaddingPx
    {
        get => _textBoxPaddingPx;
        set => SetField(ref _textBoxPaddingPx, Math.Clamp(value, 0, 256));
    }

    /// <summary>
    /// Takes the larger of v and min, then the smaller of that and max. When min exceeds max it
    /// returns max instead of throwing, for example ClampInt(5, 10, 3) gives 3.
    /// </summary>
    internal static int ClampInt(int v, int min, int max)
    {
        return Math.Min(max, Math.Max(min, v));
    }
}
