/*
 * Captures a board item's visual style as an immutable snapshot and later copies it onto other
 * board items. Capture reads the source once. It takes opacity and tint when the source supports
 * them, typography for kinds that show text, and one kind-specific record chosen by the source's
 * normalized kind. CanApplyTo reports whether any captured part fits a target. ApplyTo writes each
 * fitting part, and every write goes through Assign or an equality check, so only real differences
 * reach the target's setters. The boolean result tells the caller whether anything on the target
 * changed.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Linq;

using InRef.Models;
using InRef.ViewModels;

namespace InRef.Systems.Boards.Application
{
    /// <summary>
    /// The captured values live in readonly fields, so one snapshot can be applied to any number of
    /// targets without being altered by them.
    /// </summary>
    internal sealed class BoardItemStyleSnapshot
    {
        /// <summary>
        /// Null when the source did not participate in the canvas; a null part is never applied.
        /// </summary>
        private readonly double? _opacity;
        /// <summary>
        /// Null when the source did not support outliner tint.
        /// </summary>
        private readonly uint? _tintArgb;
        /// <summary>
        /// Null for kinds with no text settings (Image, Group, Stroke); otherwise it holds only the
        /// parts that the source kind uses.
        /// </summary>
        private readonly TypographyStyle? _typography;
        /// <summary>
        /// The kind-specific fields from here down are mutually exclusive: the constructor sets at
        /// most one of them, the one matching the source's normalized kind. A snapshot from a Shape
        /// therefore only ever carries shape colors to other Shapes.
        /// </summary>
        private readonly ImageStyle? _image;
        private readonly TextObjectStyle? _text;
        private readonly IconStyle? _icon;
        private readonly NoteStyle? _note;
        private readonly ShapeStyle? _shape;
        private readonly FlowStyle? _flow;
        private readonly GroupStyle? _group;
        private readonly TableStyle? _table;
        private readonly StrokeStyle? _stroke;

        /// <summary>
        /// Private so that callers go through Capture, which rejects a null source before any
        /// property is read.
        /// </summary>
        private BoardItemStyleSnapshot(ImageItemViewModel source)
        {
            // The kind is normalized here and again in CanApplyTo and ApplyTo, so source and
            // target kinds are compared in the same normalized terms.
            ImageItemViewModel.BoardObjectKind kind = BoardObjectKindCompatibility.NormalizeRuntimeKind(source.Kind);
            // Falls back to the kind label when the display name is null, empty or whitespace, so
            // the snapshot's name is never blank on that account.
            SourceDisplayName = string.IsNullOrWhiteSpace(source.DisplayName) ? source.KindLabel : source.DisplayName;
            SourceKindLabel = source.KindLabel;
            // Captured only when the source participates in the canvas; CanApplyTo and ApplyTo
            // also require the target to participate before writing it.
            _opacity = source.ParticipatesInCanvas ? source.Opacity : null;
            // Captured only when the source supports outliner tint, and written only to targets
            // that support it too.
            _tintArgb = source.SupportsOutlinerTint ? source.TintArgb : null;
            // Typography is kept apart from the kind-specific record because several kinds share
            // it; TypographyStyle.Capture decides which parts each kind keeps.
            _typography = TypographyStyle.Capture(source, kind);

            if (kind == ImageItemViewModel.BoardObjectKind.Image)
            {
                _image = new ImageStyle(
                    source.ImageTitleVisible,
                    source.ImageFrameArgb,
                    source.ImageFrameThicknessPx,
                    source.ImageStrikeThrough);
            }

            if (kind == ImageItemViewModel.BoardObjectKind.Text)
            {
                _text = new TextObjectStyle(
                    source.TextBold,
                    source.TextItalic,
                    source.TextUnderline,
                    source.TextStrikethrough,
                    TextEffectStyleDto.Capture(source.TextEffects),
                    source.TextBoxEnabled,
                    source.TextBoxShape,
                    source.TextBoxBorderArgb,
                    source.TextBoxFillArgb,
                    source.TextBoxFillKind,
                    source.TextBoxFillSecondaryArgb,
                    source.TextBoxThicknessPx,
                    source.TextBoxCornerRadiusPx,
                    source.TextBoxPaddingPx);
            }

            if (kind == ImageItemViewModel.BoardObjectKind.Icon)
            {
                // The gradient lists go through ToArray, so the record holds arrays of the values
                // seen at capture time.
                _icon = new IconStyle(
                    source.IconPrimaryColorArgb,
                    source.IconSecondaryColorArgb,
                    source.IconTertiaryColorArgb,
                    source.IconIsMonochrome,
                    source.IconMonoColorArgb,
                    source.IconPrimaryGradientArgb.ToArray(),
                    source.IconSecondaryGradientArgb.ToArray(),
                    source.IconTertiaryGradientArgb.ToArray());
            }

            if (kind == ImageItemViewModel.BoardObjectKind.Note)
            {
                _note = new NoteStyle(source.NoteAutoFitText, source.TintGradientArgb.ToArray());
            }

            if (kind == ImageItemViewModel.BoardObjectKind.Shape)
            {
                _shape = new ShapeStyle(source.ShapeFillArgb, source.ShapeBorderArgb, source.ShapeBorderWidthPx);
            }

            if (kind == ImageItemViewModel.BoardObjectKind.FlowBox)
            {
                _flow = new FlowStyle(source.FlowFillArgb, source.FlowBorderArgb);
            }

            // The segmentation line settings are read from the source's GroupSegmentation object
            // and stored as plain values.
            if (kind == ImageItemViewModel.BoardObjectKind.Group)
            {
                _group = new GroupStyle(
                    source.GroupFillGradientArgb.ToArray(),
                    source.GroupTitleVisible,
                    source.GroupSegmentation.LineArgb,
                    source.GroupSegmentation.LineWidthPx,
                    source.GroupSegmentation.DashStyle);
            }

            if (kind == ImageItemViewModel.BoardObjectKind.Table)
            {
                // Cell style entries are rebuilt as new objects, so later edits to the source
                // table's entries do not show up in the snapshot.
                _table = new TableStyle(CloneFillStyles(source.CopyTableCellFillStyles()), CloneTextStyles(source.CopyTableCellTextStyles()));
            }

            if (kind == ImageItemViewModel.BoardObjectKind.Stroke)
            {
                _stroke = new StrokeStyle(source.StrokeColorArgb, source.StrokeGradientArgb.ToArray(), source.StrokeWidthPx);
            }
        }

        /// <summary>
        /// Label for the snapshot's origin; the constructor supplies the kind label when the
        /// display name is blank.
        /// </summary>
        internal string SourceDisplayName { get; }

        internal string SourceKindLabel { get; }

        /// <summary>
        /// True when the source has at least one of the two general properties, canvas
        /// participation or outliner tint.
        /// </summary>
        internal static bool CanCapture(ImageItemViewModel source)
        {
            return source.ParticipatesInCanvas || source.SupportsOutlinerTint;
        }

        /// <summary>
        /// Throws ArgumentNullException for a null source; otherwise returns a new snapshot, even
        /// if it carries nothing a target could take.
        /// </summary>
        internal static BoardItemStyleSnapshot Capture(ImageItemViewModel source)
        {
            ArgumentNullException.ThrowIfNull(source);
            return new BoardItemStyleSnapshot(source);
        }

        /// <summary>
        /// Mirrors the conditions in ApplyTo: true when at least one captured part matches the
        /// target's capabilities or normalized kind. For example, a snapshot from a Note can still
        /// apply to a Text target through opacity, tint, size, alignment or vertical alignment,
        /// although the note record itself is skipped.
        /// </summary>
        internal bool CanApplyTo(ImageItemViewModel target)
        {
            ArgumentNullException.ThrowIfNull(target);
            ImageItemViewModel.BoardObjectKind kind = BoardObjectKindCompatibility.NormalizeRuntimeKind(target.Kind);

            return (_opacity.HasValue && target.ParticipatesInCanvas)
                   || (_tintArgb.HasValue && target.SupportsOutlinerTint)
                   || (_typography?.CanApplyTo(kind) ?? false)
                   || (_image is not null && kind == ImageItemViewModel.BoardObjectKind.Image)
                   || (_text is not null && kind == ImageItemViewModel.BoardObjectKind.Text)
                   || (_icon is not null && kind == ImageItemViewModel.BoardObjectKind.Icon)
                   || (_note is not null && kind == ImageItemViewModel.BoardObjectKind.Note)
                   || (_shape is not null && kind == ImageItemViewModel.BoardObjectKind.Shape)
                   || (_flow is not null && kind == ImageItemViewModel.BoardObjectKind.FlowBox)
                   || (_group is not null && kind == ImageItemViewModel.BoardObjectKind.Group)
                   || (_table is not null && kind == ImageItemViewModel.BoardObjectKind.Table)
                   || (_stroke is not null && kind == ImageItemViewModel.BoardObjectKind.Stroke);
        }

        /// <summary>
        /// Writes every captured part that fits the target. Returns true if at least one target
        /// property was changed. Returns false both when nothing fits and when every fitting value
        /// already matched.
        /// </summary>
        internal bool ApplyTo(ImageItemViewModel target)
        {
            ArgumentNullException.ThrowIfNull(target);
            // Returning early keeps the result false for targets that no captured part fits,
            // before the kind is normalized.
            if (!CanApplyTo(target))
            {
                return false;
            }

            bool changed = false;
            // Derived again here because CanApplyTo only returns a boolean.
            ImageItemViewModel.BoardObjectKind kind = BoardObjectKindCompatibility.NormalizeRuntimeKind(target.Kind);

            if (_opacity.HasValue && target.ParticipatesInCanvas)
            {
                changed |= Assign(target.Opacity, _opacity.Value, value => target.Opacity = value);
            }

            if (_tintArgb.HasValue && target.SupportsOutlinerTint)
            {
                changed |= Assign(target.TintArgb, _tintArgb.Value, value => target.TintArgb = value);
            }

            // Typography is handed the kind and checks each of its parts against it, so only the
            // parts the target kind uses are written.
            if (_typography is not null)
            {
                changed |= _typography.ApplyTo(target, kind);
            }

            // Each kind-specific record is applied only when the target's normalized kind equals
            // the kind it was captured from.
            if (_image is not null && kind == ImageItemViewModel.BoardObjectKind.Image)
            {
                changed |= _image.ApplyTo(target);
            }

            if (_text is not null && kind == ImageItemViewModel.BoardObjectKind.Text)
            {
                changed |= _text.ApplyTo(target);
            }

            if (_icon is not null && kind == ImageItemViewModel.BoardObjectKind.Icon)
            {
                changed |= _icon.ApplyTo(target);
            }

            if (_note is not null && kind == ImageItemViewModel.BoardObjectKind.Note)
            {
                changed |= _note.ApplyTo(target);
            }

            if (_shape is not null && kind == ImageItemViewModel.BoardObjectKind.Shape)
            {
                changed |= _shape.ApplyTo(target);
            }

            if (_flow is not null && kind == ImageItemViewModel.BoardObjectKind.FlowBox)
            {
                changed |= _flow.ApplyTo(target);
            }

            if (_group is not null && kind == ImageItemViewModel.BoardObjectKind.Group)
            {
                changed |= _group.ApplyTo(target);
            }

            if (_table is not null && kind == ImageItemViewModel.BoardObjectKind.Table)
            {
                changed |= _table.ApplyTo(target);
            }

            if (_stroke is not null && kind == ImageItemViewModel.BoardObjectKind.Stroke)
            {
                changed |= _stroke.ApplyTo(target);
            }

            return changed;
        }

        /// <summary>
        /// Calls the setter only when the current and new values differ under
        /// EqualityComparer&lt;T&gt;.Default, and reports whether it did. For example, a current
        /// opacity of 0.5 and a captured 0.5 return false without touching the target, while a
        /// captured 0.8 calls the setter and returns true. Skipping equal values is what lets
        /// ApplyTo's combined result be false when nothing differs.
        /// </summary>
        private static bool Assign<T>(T current, T value, Action<T> assign)
        {
            if (EqualityComparer<T>.Default.Equals(current, value))
            {
                return false;
            }

            assign(value);
            return true;
        }

        /// <summary>
        /// Builds new entry objects field by field, so the returned list shares no entries with the
        /// input. It is used at capture time and again for each target in TableStyle.ApplyTo.
        /// </summary>
        private static List<TableCellFillStyleEntry> CloneFillStyles(IEnumerable<TableCellFillStyleEntry> entries)
        {
            return entries.Select(entry => new TableCellFillStyleEntry
            {
                Row = entry.Row,
                Column = entry.Column,
                FillKind = entry.FillKind,
                PrimaryArgb = entry.PrimaryArgb,
                SecondaryArgb = entry.SecondaryArgb
            }).ToList();
        }

        /// <summary>
        /// Works like CloneFillStyles for text entries, copying each of the nine fields one by one.
        /// </summary>
        private static List<TableCellTextStyleEntry> CloneTextStyles(IEnumerable<TableCellTextStyleEntry> entries)
        {
            return entries.Select(entry => new TableCellTextStyleEntry
            {
                Row = entry.Row,
                Column = entry.Column,
                FontFamilyName = entry.FontFamilyName,
                FontSize = entry.FontSize,
                Bold = entry.Bold,
                Italic = entry.Italic,
                Underline = entry.Underline,
                Alignment = entry.Alignment,
                TextArgb = entry.TextArgb
            }).ToList();
        }

        /// <summary>
        /// Compares two fill-style lists position by position: the counts must match and the fields
        /// at each index must match. Order matters, so the same entries in a different order count
        /// as different and make TableStyle.ApplyTo rewrite the table.
        /// </summary>
        private static bool FillStylesEqual(
            IReadOnlyList<TableCellFillStyleEntry> left,
            IReadOnlyList<TableCellFillStyleEntry> right)
        {
            // The count check comes first because Zip stops at the shorter list. Without it, a
            // list would compare equal to any longer list that begins with it.
            return left.Count == right.Count
                && left.Zip(right).All(pair =>
                    pair.First.Row == pair.Second.Row &&
                    pair.First.Column == pair.Second.Column &&
                    pair.First.FillKind == pair.Second.FillKind &&
                    pair.First.PrimaryArgb == pair.Second.PrimaryArgb &&
                    pair.First.SecondaryArgb == pair.Second.SecondaryArgb);
        }

        /// <summary>
        /// Order-sensitive like FillStylesEqual. Font family names are compared ordinally, so names
        /// differing only in case count as different, and font sizes are compared with Equals.
        /// </summary>
        private static bool TextStylesEqual(
            IReadOnlyList<TableCellTextStyleEntry> left,
            IReadOnlyList<TableCellTextStyleEntry> right)
        {
            return left.Count == right.Count
                && left.Zip(right).All(pair =>
                    pair.First.Row == pair.Second.Row &&
                    pair.First.Column == pair.Second.Column &&
                    string.Equals(pair.First.FontFamilyName, pair.Second.FontFamilyName, StringComparison.Ordinal) &&
                    pair.First.FontSize.Equals(pair.Second.FontSize) &&
                    pair.First.Bold == pair.Second.Bold &&
                    pair.First.Italic == pair.Second.Italic &&
                    pair.First.Underline == pair.Second.Underline &&
                    pair.First.Alignment == pair.Second.Alignment &&
                    pair.First.TextArgb == pair.Second.TextArgb);
        }

        /// <summary>
        /// Text-related settings shared by several kinds. Each part is nullable, so a part absent
        /// from the source kind is never written to a target. The four Uses methods below decide
        /// which kinds use which part.
        /// </summary>
        private sealed record TypographyStyle(
            double? Size,
            TextAlignment? Alignment,
            VerticalAlignment? VerticalAlignment,
            FontStyle? Font,
            uint? ForegroundArgb)
        {
            /// <summary>
            /// Returns null when the source kind uses none of the four parts; otherwise it fills
            /// only the parts that kind uses. For example, a Note source gets size, alignment and
            /// vertical alignment but no font and no foreground, and a Table source gets only the
            /// font.
            /// </summary>
            internal static TypographyStyle? Capture(
                ImageItemViewModel source,
                ImageItemViewModel.BoardObjectKind kind)
            {
                bool usesSizeAndAlignment = UsesSizeAndAlignment(kind);
                bool usesVerticalAlignment = UsesVerticalAlignment(kind);
                bool usesCustomFont = UsesCustomFont(kind);
                bool usesExplicitForeground = UsesExplicitForeground(kind);
                if (!usesSizeAndAlignment && !usesVerticalAlignment && !usesCustomFont && !usesExplicitForeground)
                {
                    return null;
                }

                // FlowBox keeps its text color in FlowTextArgb, so the color is read from there.
                // Text and Shape read TextColorArgb, and every other kind leaves the foreground
                // null.
                uint? foreground = kind == ImageItemViewModel.BoardObjectKind.FlowBox
                    ? source.FlowTextArgb
                    : usesExplicitForeground ? source.TextColorArgb : null;
                return new TypographyStyle(
                    usesSizeAndAlignment ? source.TextSize : null,
                    usesSizeAndAlignment ? source.TextAlignment : null,
                    usesVerticalAlignment ? source.NoteVerticalAlignment : null,
                    usesCustomFont ? new FontStyle(source.TextFontFamilyName, source.TextFontSourcePath, source.TextFontAssetId) : null,
                    foreground);
            }

            /// <summary>
            /// Size and alignment are tested separately even though Capture fills them together, so
            /// a record with either one set can still apply.
            /// </summary>
            internal bool CanApplyTo(ImageItemViewModel.BoardObjectKind kind)
            {
                return (Size.HasValue && UsesSizeAndAlignment(kind))
                       || (Alignment.HasValue && UsesSizeAndAlignment(kind))
                       || (VerticalAlignment.HasValue && UsesVerticalAlignment(kind))
                       || (Font is not null && UsesCustomFont(kind))
                       || (ForegroundArgb.HasValue && UsesExplicitForeground(kind));
            }

            /// <summary>
            /// Each part is written only if it was captured and the target kind uses it. Applying a
            /// Table snapshot to a Note changes nothing here, because Table captures only the font
            /// and Note does not use one.
            /// </summary>
            internal bool ApplyTo(ImageItemViewModel target, ImageItemViewModel.BoardObjectKind kind)
            {
                bool changed = false;
                if (UsesSizeAndAlignment(kind))
                {
                    if (Size.HasValue)
                    {
                        changed |= Assign(target.TextSize, Size.Value, value => target.TextSize = value);
                    }

                    if (Alignment.HasValue)
                    {
                        changed |= Assign(target.TextAlignment, Alignment.Value, value => target.TextAlignment = value);
                    }
                }

                if (VerticalAlignment.HasValue && UsesVerticalAlignment(kind))
                {
                    changed |= Assign(target.NoteVerticalAlignment, VerticalAlignment.Value, value => target.NoteVerticalAlignment = value);
                }

                if (Font is not null && UsesCustomFont(kind))
                {
                    changed |= Font.ApplyTo(target);
                }

                // The captured color moves between the two color properties according to the
                // target kind. A color taken from a Text item's TextColorArgb is written to
                // FlowTextArgb on a FlowBox target, and a FlowBox's FlowTextArgb becomes
                // TextColorArgb on a Shape.
                if (ForegroundArgb.HasValue && UsesExplicitForeground(kind))
                {
                    if (kind == ImageItemViewModel.BoardObjectKind.FlowBox)
                    {
                        changed |= Assign(target.FlowTextArgb, ForegroundArgb.Value, value => target.FlowTextArgb = value);
                    }
                    else
                    {
                        changed |= Assign(target.TextColorArgb, ForegroundArgb.Value, value => target.TextColorArgb = value);
                    }
                }

                return changed;
            }

            /// <summary>
            /// Text, FlowBox, Note, Icon and Shape take text size and horizontal alignment.
            /// </summary>
            private static bool UsesSizeAndAlignment(ImageItemViewModel.BoardObjectKind kind)
            {
                return kind is ImageItemViewModel.BoardObjectKind.Text or ImageItemViewModel.BoardObjectKind.FlowBox or ImageItemViewModel.BoardObjectKind.Note
                    or ImageItemViewModel.BoardObjectKind.Icon or ImageItemViewModel.BoardObjectKind.Shape;
            }

            /// <summary>
            /// Only Text and Note take vertical alignment; for both kinds the value is read from
            /// and written to NoteVerticalAlignment.
            /// </summary>
            private static bool UsesVerticalAlignment(ImageItemViewModel.BoardObjectKind kind)
            {
                return kind == ImageItemViewModel.BoardObjectKind.Text || kind == ImageItemViewModel.BoardObjectKind.Note;
            }

            /// <summary>
            /// Text, Shape and Table take a custom font; Note, Icon and FlowBox do not.
            /// </summary>
            private static bool UsesCustomFont(ImageItemViewModel.BoardObjectKind kind)
            {
                return kind is ImageItemViewModel.BoardObjectKind.Text or ImageItemViewModel.BoardObjectKind.Shape or ImageItemViewModel.BoardObjectKind.Table;
            }

            /// <summary>
            /// Text, FlowBox and Shape take a foreground color.
            /// </summary>
            private static bool UsesExplicitForeground(ImageItemViewModel.BoardObjectKind kind)
            {
                return kind is ImageItemViewModel.BoardObjectKind.Text or ImageItemViewModel.BoardObjectKind.FlowBox or ImageItemViewModel.BoardObjectKind.Shape;
            }
        }

        /// <summary>
        /// Image frame and title settings, applied only to Image targets, one property at a time.
        /// </summary>
        private sealed record ImageStyle(bool TitleVisible, uint FrameArgb, double FrameThicknessPx, bool StrikeThrough)
        {
            internal bool ApplyTo(ImageItemViewModel target)
            {
                bool changed = false;
                changed |= Assign(target.ImageTitleVisible, TitleVisible, value => target.ImageTitleVisible = value);
                changed |= Assign(target.ImageFrameArgb, FrameArgb, value => target.ImageFrameArgb = value);
                changed |= Assign(target.ImageFrameThicknessPx, FrameThicknessPx, value => target.ImageFrameThicknessPx = value);
                changed |= Assign(target.ImageStrikeThrough, StrikeThrough, value => target.ImageStrikeThrough = value);
                return changed;
            }
        }

        /// <summary>
        /// The font family, source path and asset id are kept together and written through three
        /// Assign calls, each reporting its own difference.
        /// </summary>
        private sealed record FontStyle(string FamilyName, string SourcePath, string AssetId)
        {
            internal bool ApplyTo(ImageItemViewModel target)
            {
                bool changed = false;
                changed |= Assign(target.TextFontFamilyName, FamilyName, value => target.TextFontFamilyName = value);
                changed |= Assign(target.TextFontSourcePath, SourcePath, value => target.TextFontSourcePath = value);
                changed |= Assign(target.TextFontAssetId, AssetId, value => target.TextFontAssetId = value);
                return changed;
            }
        }

        /// <summary>
        /// Text object settings for Text targets: character formatting, text effects and the
        /// optional box drawn around the text.
        /// </summary>
        private sealed record TextObjectStyle(
            bool Bold,
            bool Italic,
            bool Underline,
            bool Strikethrough,
            TextEffectStyleDto Effects,
            bool BoxEnabled,
            ImageItemViewModel.ShapePresetKind BoxShape,
            uint BoxBorderArgb,
            uint BoxFillArgb,
            TableCellFillKind BoxFillKind,
            uint BoxFillSecondaryArgb,
            double BoxThicknessPx,
            double BoxCornerRadiusPx,
            double BoxPaddingPx)
        {
            internal bool ApplyTo(ImageItemViewModel target)
            {
                bool changed = false;
                changed |= Assign(target.TextBold, Bold, value => target.TextBold = value);
                changed |= Assign(target.TextItalic, Italic, value => target.TextItalic = value);
                changed |= Assign(target.TextUnderline, Underline, value => target.TextUnderline = value);
                changed |= Assign(target.TextStrikethrough, Strikethrough, value => target.TextStrikethrough = value);
                // The effects are compared on five fields. If any of them differ, Effects.ApplyTo
                // is given the target's TextEffects object and the change is counted, even though
                // no setter on the target itself runs.
                if (target.TextEffects.OutlineEnabled != Effects.OutlineEnabled
                    || target.TextEffects.OutlineColorArgb != Effects.OutlineColorArgb
                    || !target.TextEffects.OutlineThicknessPx.Equals(Effects.OutlineThicknessPx)
                    || target.TextEffects.DropShadowEnabled != Effects.DropShadowEnabled
                    || target.TextEffects.DropShadowColorArgb != Effects.DropShadowColorArgb)
                {
                    Effects.ApplyTo(target.TextEffects);
                    changed = true;
                }

                changed |= Assign(target.TextBoxEnabled, BoxEnabled, value => target.TextBoxEnabled = value);
                changed |= Assign(target.TextBoxShape, BoxShape, value => target.TextBoxShape = value);
                changed |= Assign(target.TextBoxBorderArgb, BoxBorderArgb, value => target.TextBoxBorderArgb = value);
                changed |= Assign(target.TextBoxFillArgb, BoxFillArgb, value => target.TextBoxFillArgb = value);
                changed |= Assign(target.TextBoxFillKind, BoxFillKind, value => target.TextBoxFillKind = value);
                changed |= Assign(target.TextBoxFillSecondaryArgb, BoxFillSecondaryArgb, value => target.TextBoxFillSecondaryArgb = value);
                changed |= Assign(target.TextBoxThicknessPx, BoxThicknessPx, value => target.TextBoxThicknessPx = value);
                changed |= Assign(target.TextBoxCornerRadiusPx, BoxCornerRadiusPx, value => target.TextBoxCornerRadiusPx = value);
                changed |= Assign(target.TextBoxPaddingPx, BoxPaddingPx, value => target.TextBoxPaddingPx = value);
                return changed;
            }
        }

        /// <summary>
        /// Icon colors, the monochrome flag and three gradients, applied as one unit.
        /// </summary>
        private sealed record IconStyle(
            uint PrimaryArgb,
            uint SecondaryArgb,
            uint TertiaryArgb,
            bool IsMonochrome,
            uint MonoArgb,
            IReadOnlyList<uint> PrimaryGradientArgb,
            IReadOnlyList<uint> SecondaryGradientArgb,
            IReadOnlyList<uint> TertiaryGradientArgb)
        {
            internal bool ApplyTo(ImageItemViewModel target)
            {
                // Skips the update only when all eight values match, with gradients compared
                // element by element in order. If any one differs, all eight are passed together
                // to ApplyIconTintState in a single call.
                if (target.IconPrimaryColorArgb == PrimaryArgb
                    && target.IconSecondaryColorArgb == SecondaryArgb
                    && target.IconTertiaryColorArgb == TertiaryArgb
                    && target.IconIsMonochrome == IsMonochrome
                    && target.IconMonoColorArgb == MonoArgb
                    && target.IconPrimaryGradientArgb.SequenceEqual(PrimaryGradientArgb)
                    && target.IconSecondaryGradientArgb.SequenceEqual(SecondaryGradientArgb)
                    && target.IconTertiaryGradientArgb.SequenceEqual(TertiaryGradientArgb))
                {
                    return false;
                }

                target.ApplyIconTintState(
                    PrimaryArgb,
                    SecondaryArgb,
                    TertiaryArgb,
                    IsMonochrome,
                    MonoArgb,
                    PrimaryGradientArgb,
                    SecondaryGradientArgb,
                    TertiaryGradientArgb);
                return true;
            }
        }

        /// <summary>
        /// The note's auto-fit flag and its tint gradient.
        /// </summary>
        private sealed record NoteStyle(bool AutoFitText, IReadOnlyList<uint> TintGradientArgb)
        {
            internal bool ApplyTo(ImageItemViewModel target)
            {
                bool changed = Assign(target.NoteAutoFitText, AutoFitText, value => target.NoteAutoFitText = value);
                // The gradient is compared element by element, so the same colors in another order
                // count as different and are replaced through SetTintGradient.
                if (!target.TintGradientArgb.SequenceEqual(TintGradientArgb))
                {
                    target.SetTintGradient(TintGradientArgb);
                    changed = true;
                }

                return changed;
            }
        }

        /// <summary>
        /// Shape fill, border color and border width, each written only when different.
        /// </summary>
        private sealed record ShapeStyle(uint FillArgb, uint BorderArgb, double BorderWidthPx)
        {
            internal bool ApplyTo(ImageItemViewModel target)
            {
                bool changed = false;
                changed |= Assign(target.ShapeFillArgb, FillArgb, value => target.ShapeFillArgb = value);
                changed |= Assign(target.ShapeBorderArgb, BorderArgb, value => target.ShapeBorderArgb = value);
                changed |= Assign(target.ShapeBorderWidthPx, BorderWidthPx, value => target.ShapeBorderWidthPx = value);
                return changed;
            }
        }

        /// <summary>
        /// FlowBox fill and border colors; the FlowBox text color is handled by TypographyStyle.
        /// </summary>
        private sealed record FlowStyle(uint FillArgb, uint BorderArgb)
        {
            internal bool ApplyTo(ImageItemViewModel target)
            {
                bool changed = false;
                changed |= Assign(target.FlowFillArgb, FillArgb, value => target.FlowFillArgb = value);
                changed |= Assign(target.FlowBorderArgb, BorderArgb, value => target.FlowBorderArgb = value);
                return changed;
            }
        }

        /// <summary>
        /// Group fill gradient, title visibility and the segmentation line settings.
        /// </summary>
        private sealed record GroupStyle(
            IReadOnlyList<uint> FillGradientArgb,
            bool TitleVisible,
            uint LineArgb,
            double LineWidthPx,
            byte DashStyle)
        {
            internal bool ApplyTo(ImageItemViewModel target)
            {
                bool changed = false;
                // Fewer than two colors counts as no gradient. With two or more, the target's
                // gradient is set only when it differs; with fewer, an existing target gradient is
                // cleared by passing null. For example, a snapshot with one captured color clears
                // a target that has a three-color gradient and changes nothing on a target without
                // one.
                if (FillGradientArgb.Count >= 2)
                {
                    if (!target.GroupFillGradientArgb.SequenceEqual(FillGradientArgb))
                    {
                        target.SetGroupFillGradient(FillGradientArgb);
                        changed = true;
                    }
                }
                else if (target.HasGroupFillGradient)
                {
                    target.SetGroupFillGradient(null);
                    changed = true;
                }

                // The segmentation values are written through the target's GroupSegmentation
                // object, each only if it differs.
                changed |= Assign(target.GroupTitleVisible, TitleVisible, value => target.GroupTitleVisible = value);
                changed |= Assign(target.GroupSegmentation.LineArgb, LineArgb, value => target.GroupSegmentation.LineArgb = value);
                changed |= Assign(target.GroupSegmentation.LineWidthPx, LineWidthPx, value => target.GroupSegmentation.LineWidthPx = value);
                changed |= Assign(target.GroupSegmentation.DashStyle, DashStyle, value => target.GroupSegmentation.DashStyle = value);
                return changed;
            }
        }

        /// <summary>
        /// Per-cell fill and text styles for Table targets; the table's size and cell contents are
        /// taken from the target.
        /// </summary>
        private sealed record TableStyle(
            IReadOnlyList<TableCellFillStyleEntry> FillStyles,
            IReadOnlyList<TableCellTextStyleEntry> TextStyles)
        {
            internal bool ApplyTo(ImageItemViewModel target)
            {
                // Entries outside the target's grid are dropped. An entry at row 3, column 1 from
                // a 4 by 4 source is kept on a 4 by 5 target but dropped on a 3 by 5 target, since
                // 3 is not less than 3. The list is cloned again so the snapshot's own entries are
                // never handed to a target.
                List<TableCellFillStyleEntry> fillStyles = CloneFillStyles(FillStyles)
                    .Where(entry => entry.Row < target.TableRowCount && entry.Column < target.TableColumnCount)
                    .ToList();
                List<TableCellTextStyleEntry> textStyles = CloneTextStyles(TextStyles)
                    .Where(entry => entry.Row < target.TableRowCount && entry.Column < target.TableColumnCount)
                    .ToList();
                // The table is left alone only if both lists match in order; a difference in
                // either list rewrites both style lists.
                if (FillStylesEqual(target.CopyTableCellFillStyles(), fillStyles)
                    && TextStylesEqual(target.CopyTableCellTextStyles(), textStyles))
                {
                    return false;
                }

                // SetTableData gets the target's current row count, column count, cells and header
                // flag, so the arguments differ from the target's present state only in the two
                // style lists.
                target.SetTableData(
                    target.TableRowCount,
                    target.TableColumnCount,
                    target.CopyTableCells(),
                    target.TableHasHeaderRow,
                    fillStyles,
                    textStyles);
                return true;
            }
        }

        /// <summary>
        /// Stroke color, gradient and width for Stroke targets.
        /// </summary>
        private sealed record StrokeStyle(uint ColorArgb, IReadOnlyList<uint> GradientArgb, double WidthPx)
        {
            internal bool ApplyTo(ImageItemViewModel target)
            {
                bool changed = false;
                // With at least two gradient colors, the gradient is applied and the solid color
                // is not written. With fewer, the solid color is written when it differs or when
                // the target has a gradient. For example, a target whose color already equals the
                // captured one but which has a gradient still gets StrokeColorArgb set and reports
                // a change.
                if (GradientArgb.Count >= 2)
                {
                    if (!target.StrokeGradientArgb.SequenceEqual(GradientArgb))
                    {
                        target.SetStrokeGradient(GradientArgb);
                        changed = true;
                    }
                }
                else if (target.StrokeColorArgb != ColorArgb || target.HasStrokeGradient)
                {
                    target.StrokeColorArgb = ColorArgb;
                    changed = true;
                }

                // Width is written in both branches, regardless of how the color was handled.
                changed |= Assign(target.StrokeWidthPx, WidthPx, value => target.StrokeWidthPx = value);
                return changed;
            }
        }
    }
}
