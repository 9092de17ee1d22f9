/*
 * Defines the data shapes saved with a board or in preferences: note author identity, per-cell
 * table fill and text styles, hyperlink spans, security and watermark settings, brush settings,
 * key bindings and a file change stamp. Immutable record types carry the in-memory style values,
 * and each has a mutable entry class that adds Row and Column for serialization. The helpers here
 * are pure lookups, apart from FileStamp, which reads file metadata from disk.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json.Serialization;

namespace InRef.Models
{
    /// <summary>
    /// Author identity for a board note, where any of the three parts may be blank; Unassigned is
    /// the all-blank case.
    /// </summary>
    public sealed record BoardNoteIdentity(
        string UserId,
        string Email,
        string DisplayName
    )
    {
        public static BoardNoteIdentity Unassigned { get; } = new(
            string.Empty,
            string.Empty,
            string.Empty);

        /// <summary>
        /// The explicit init accessors keep the positional values while still allowing
        /// with-expressions.
        /// </summary>
        public string UserId { get; init; } = UserId;

        public string Email { get; init; } = Email;

        public string DisplayName { get; init; } = DisplayName;

        /// <summary>
        /// True when at least one part has non-whitespace text, so a note with only an email still
        /// counts as assigned.
        /// </summary>
        public bool HasIdentity =>
            !string.IsNullOrWhiteSpace(UserId)
            || !string.IsNullOrWhiteSpace(Email)
            || !string.IsNullOrWhiteSpace(DisplayName);

        /// <summary>
        /// Falls back from DisplayName to Email and then to a fixed label, trimming the chosen
        /// value; for example, a blank name with email " x " gives "x".
        /// </summary>
        public string EffectiveDisplayName =>
            !string.IsNullOrWhiteSpace(DisplayName)
                ? DisplayName.Trim()
                : !string.IsNullOrWhiteSpace(Email)
                    ? Email.Trim()
                    : "Unknown user";

        /// <summary>
        /// A blank name becomes "Local user"; user id and email stay empty, so HasIdentity is still
        /// true through the display name.
        /// </summary>
        public static BoardNoteIdentity Local(string displayName) =>
            new(
                string.Empty,
                string.Empty,
                string.IsNullOrWhiteSpace(displayName) ? "Local user" : displayName.Trim());
    }

    /// <summary>
    /// In-memory fill for one table cell; TableCellFillStyleEntry holds the same values with the
    /// cell position.
    /// </summary>
    public readonly record struct TableCellFillStyle(
        TableCellFillKind FillKind,
        uint PrimaryArgb,
        uint SecondaryArgb
    )
    {
        public const uint DefaultPrimaryArgb = 0xCC3B82F6u;
        public const uint DefaultSecondaryArgb = 0xCC8B5CF6u;

        public static TableCellFillStyle Default { get; } = new(
            TableCellFillKind.Default,
            DefaultPrimaryArgb,
            DefaultSecondaryArgb);

        public TableCellFillKind FillKind { get; init; } = FillKind;

        public uint PrimaryArgb { get; init; } = PrimaryArgb;

        public uint SecondaryArgb { get; init; } = SecondaryArgb;

        /// <summary>
        /// Only the kind decides this, so a Default kind with custom colors still reports as
        /// default.
        /// </summary>
        public bool IsDefault => FillKind == TableCellFillKind.Default;
    }

    /// <summary>
    /// One saved fill preference for a particular table cell.
    /// </summary>
    public sealed class TableCellFillStyleEntry
    {
        public int Row { get; set; }
        public int Column { get; set; }
        public TableCellFillKind FillKind { get; set; }
        public uint PrimaryArgb { get; set; } = TableCellFillStyle.DefaultPrimaryArgb;
        public uint SecondaryArgb { get; set; } = TableCellFillStyle.DefaultSecondaryArgb;
    }

    /// <summary>
    /// In-memory text formatting for one cell, stored per position by TableCellTextStyleEntry.
    /// </summary>
    public readonly record struct TableCellTextStyle(
        string FontFamilyName,
        double FontSize,
        bool Bold,
        bool Italic,
        bool Underline,
        TableCellTextAlignment Alignment,
        uint? TextArgb
    )
    {
        /// <summary>
        /// These bounds are not applied in this type; FontSize 0 marks an unset size rather than a
        /// real one.
        /// </summary>
        public const double MinimumFontSize = 6d;
        public const double MaximumFontSize = 4096d;
        public static TableCellTextStyle Default { get; } = new(
            string.Empty,
            0d,
            false,
            false,
            false,
            TableCellTextAlignment.Left,
            null);

        public string FontFamilyName { get; init; } = FontFamilyName;

        public double FontSize { get; init; } = FontSize;

        public bool Bold { get; init; } = Bold;

        public bool Italic { get; init; } = Italic;

        public bool Underline { get; init; } = Underline;

        public TableCellTextAlignment Alignment { get; init; } = Alignment;

        public uint? TextArgb { get; init; } = TextArgb;

        /// <summary>
        /// All seven fields must match Default; a whitespace-only font name counts as empty.
        /// </summary>
        public bool IsDefault =>
            string.IsNullOrWhiteSpace(FontFamilyName)
            && FontSize == 0d
            && !Bold
            && !Italic
            && !Underline
            && Alignment == TableCellTextAlignment.Left
            && !TextArgb.HasValue;
    }

    public sealed class TableCellTextStyleEntry
    {
        public int Row { get; set; }
        public int Column { get; set; }
        public string FontFamilyName { get; set; } = string.Empty;
        public double FontSize { get; set; }
        public bool Bold { get; set; }
        public bool Italic { get; set; }
        public bool Underline { get; set; }
        public TableCellTextAlignment Alignment { get; set; }
        public uint? TextArgb { get; set; }
    }

    /// <summary>
    /// A hyperlink over a run of text, given as a start offset and a character count.
    /// </summary>
    public sealed record TextHyperlinkSpan
    {
        public int Start { get; init; }

        public int Length { get; init; }

        public string Target { get; init; } = string.Empty;

        /// <summary>
        /// Derived as an exclusive end and left out of JSON so only Start and Length are saved;
        /// Start 3 with Length 4 gives End 7.
        /// </summary>
        [JsonIgnore]
        public int End => Start + Length;
    }

    public sealed class BoardAdminPasswordVerifierDocument
    {
        public string? Algorithm { get; set; }
        public int Iterations { get; set; }
        public string? SaltBase64 { get; set; }
        public string? HashBase64 { get; set; }
    }

    public sealed class BoardSecuritySettingsDocument
    {
        public bool HeadingEnabled { get; set; }
        public string? HeadingText { get; set; }
        public uint? HeadingBackgroundArgb { get; set; }
        public uint? HeadingForegroundArgb { get; set; }
        public uint? HeadingBorderArgb { get; set; }
        public bool WatermarkEnabled { get; set; }
        public byte WatermarkMode { get; set; }
        public string? WatermarkText { get; set; }
        /// <summary>
        /// These initializers supply the values used when a saved document omits the fields.
        /// </summary>
        public double WatermarkOpacity { get; set; } = 0.18;
        public double WatermarkScale { get; set; } = 1.0;
        public byte WatermarkAnchor { get; set; }
        public double WatermarkPadding { get; set; } = 16.0;
        public uint? WatermarkBackgroundArgb { get; set; }
        public uint? WatermarkForegroundArgb { get; set; }
        public uint? WatermarkBorderArgb { get; set; }
        public string? WatermarkPackedAssetId { get; set; }
        public string? WatermarkOriginalFileName { get; set; }
        public bool AdminProtectionEnabled { get; set; }
        public BoardAdminPasswordVerifierDocument? AdminPasswordVerifier { get; set; }
        public List<string> ProtectedScopes { get; set; } = new();
    }

    public sealed class BrushSettingsPreferences
    {
        public uint ColorArgb { get; set; } = 0xFF000000;
        public double WidthPx { get; set; } = 28.0;
        public double Opacity { get; set; } = 1.0;
        public double Hardness { get; set; } = 0.8;
        public double Flow { get; set; } = 1.0;
        public double Spacing { get; set; } = 0.28;
        public double Smoothing { get; set; } = 0.0;
        public double AngleDegrees { get; set; } = 0.0;
        public double Scatter { get; set; } = 0.0;
        public double AngleJitterDegrees { get; set; } = 0.0;
        public double SizeJitter { get; set; } = 0.0;
        public bool FollowStroke { get; set; } = false;
        public bool PressureOpacity { get; set; } = true;
        public bool PressureSize { get; set; } = false;

        /// <summary>
        /// A shallow clone is a full independent copy here because every field is a value type.
        /// </summary>
        public BrushSettingsPreferences Copy() => (BrushSettingsPreferences)MemberwiseClone();
    }

    public sealed class KeyBindingPair
    {
        /// <summary>
        /// Lowercase JSON names are fixed, so renaming the C# properties keeps saved bindings
        /// readable.
        /// </summary>
        [JsonPropertyName("primary")]
        public string Primary { get; set; } = "";

        [JsonPropertyName("secondary")]
        public string Secondary { get; set; } = "";
    }

    /// <summary>
    /// A cheap change check on a file, taken from its UTC last-write ticks and its byte length.
    /// </summary>
    public readonly record struct FileStamp(
        long LastWriteTicks,
        long FileSize
    )
    {
        public long LastWriteTicks { get; init; } = LastWriteTicks;

        public long FileSize { get; init; } = FileSize;

        public static FileStamp FromPath(string path)
        {
            // A missing file yields zeros for both values instead of throwing.
            var info = new FileInfo(path);
            return new(
                info.Exists ? info.LastWriteTimeUtc.Ticks : 0,
                info.Exists ? info.Length : 0);
        }

        /// <summary>
        /// Reads the file again and compares both values, so any change in size or write time fails
        /// the match; a stamp taken while the file was missing still matches while it stays
        /// missing.
        /// </summary>
        public bool Matches(string path)
        {
            var current = FromPath(path);
            return current.LastWriteTicks == LastWriteTicks
                && current.FileSize == FileSize;
        }
    }
}
