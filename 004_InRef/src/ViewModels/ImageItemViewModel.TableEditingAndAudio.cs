/*
 * Extends the board item view model with table editing and export, audio playback state, image
 * frame styling and crop access. Table text sits in a flat row-major list of rows × columns cells,
 * and per-cell fill and text styles sit in dictionaries keyed by (row, column). A structural edit
 * rebuilds the cell list, then remaps both style dictionaries so each key follows its cell, then
 * raises notifications. The normalizers clean stored style entries and drop default ones, so a
 * missing key means an unstyled cell. Audio and frame setters clamp their input and raise the
 * dependent label properties only when SetField reports a change.
 */
namespace InRef.ViewModels;

using System.Net;
using InRef.Foundation;
using InRef.Models;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using InRef.Services.Package;

public sealed partial class ImageItemViewModel : ObservableObject
{
    /// <summary>Removes one column and detaches its cell/fill payload. Returns false for an invalid request.</summary>
    public bool RemoveTableColumn(int column)
    {
        // At least two columns must exist, so a table never loses its last column. The index must
        // also be in range; either failure leaves every field untouched.
        if (_tableColumnCount <= 1 || column < 0 || column >= _tableColumnCount)
        {
            return false;
        }

        // The old width is kept because the row-major index row * width + column must use the
        // width from before the removal.
        var previousColumns = _tableColumnCount;
        // Example: 2 rows × 3 columns with column 1 removed copies old indexes 0, 2, 3 and 5 into
        // a 4-cell list laid out as 2 × 2.
        var cells = new List<string>(_tableRowCount * (previousColumns - 1));
        for (var row = 0; row < _tableRowCount; row++)
        {
            for (var oldColumn = 0; oldColumn < previousColumns; oldColumn++)
            {
                if (oldColumn != column)
                {
                    cells.Add(_tableCells[row * previousColumns + oldColumn]);
                }
            }
        }
        // The count is decremented before the list is swapped, so both follow the new width before
        // the style remaps and notifications run.
        _tableColumnCount--;
        _tableCells = cells;
        // Fill styles on the removed column are dropped and styles to its right shift one column
        // left. The result tells the notifier whether style listeners must refresh.
        var fillStylesChanged = RemapTableCellFillStylesForRemovedColumn(column);
        var textStylesChanged = RemapTableCellTextStylesForRemovedColumn(column);
        RaiseTableContentChanged(structureChanged: true, fillStylesChanged, textStylesChanged);
        return true;
    }

    /// <summary>
    /// Returns a separate list, so callers can edit the copy without touching the table's own cell
    /// list.
    /// </summary>
    public List<string> CopyTableCells() => _tableCells.ToList();
    /// <summary>
    /// Flattens the fill dictionary into entry objects ordered by row, then column, so the export
    /// order is stable whatever the dictionary order is.
    /// </summary>
    public List<TableCellFillStyleEntry> CopyTableCellFillStyles()
        => _tableCellFillStyles
            .OrderBy(static entry => entry.Key.Item1)
            .ThenBy(static entry => entry.Key.Item2)
            .Select(static entry => new TableCellFillStyleEntry
            {
                Row = entry.Key.Item1,
                Column = entry.Key.Item2,
                FillKind = entry.Value.FillKind,
                PrimaryArgb = entry.Value.PrimaryArgb,
                SecondaryArgb = entry.Value.SecondaryArgb,
            })
            .ToList();

    /// <summary>
    /// Same flattening as the fill copy, row-major ordered, carrying every text style field of each
    /// styled cell.
    /// </summary>
    public List<TableCellTextStyleEntry> CopyTableCellTextStyles()
        => _tableCellTextStyles
            .OrderBy(static entry => entry.Key.Item1)
            .ThenBy(static entry => entry.Key.Item2)
            .Select(static entry => new TableCellTextStyleEntry
            {
                Row = entry.Key.Item1,
                Column = entry.Key.Item2,
                FontFamilyName = entry.Value.FontFamilyName,
                FontSize = entry.Value.FontSize,
                Bold = entry.Value.Bold,
                Italic = entry.Value.Italic,
                Underline = entry.Value.Underline,
                Alignment = entry.Value.Alignment,
                TextArgb = entry.Value.TextArgb,
            })
            .ToList();

    // Table Canvas copy: produce delimited text that spreadsheet apps can paste as cells.
    public string ExportTableAsTsv() => ExportTableDelimited('\t');

    /// <summary>
    /// Produces comma-separated text using the same quoting rules as the tab export.
    /// </summary>
    public string ExportTableAsCsv() => ExportTableDelimited(',');

    /// <summary>
    /// Rows are joined with AppendLine (Environment.NewLine) and columns with the delimiter, with
    /// no trailing line break. Each cell is quoted only when it needs it, so a 2 × 2 table gives
    /// "a&lt;TAB&gt;b", a line break, then "c&lt;TAB&gt;d".
    /// </summary>
    private string ExportTableDelimited(char delimiter)
    {
        var sb = new StringBuilder();
        for (var r = 0; r < _tableRowCount; r++)
        {
            if (r > 0)
            {
                sb.AppendLine();
            }

            for (var c = 0; c < _tableColumnCount; c++)
            {
                if (c > 0)
                {
                    sb.Append(delimiter);
                }

                sb.Append(EscapeDelimitedCell(GetTableCell(r, c), delimiter));
            }
        }
        return sb.ToString();
    }

    /// <summary>
    /// Builds a bare HTML table with no attributes, and no styles are carried into the output.
    /// </summary>
    public string ExportTableAsHtml()
    {
        var sb = new StringBuilder("<table>");
        for (var r = 0; r < _tableRowCount; r++)
        {
            sb.Append("<tr>");
            // Only the first row, and only when the header flag is set, becomes th cells. Every
            // other row uses td.
            var tag = _tableHasHeaderRow && r == 0 ? "th" : "td";
            for (var c = 0; c < _tableColumnCount; c++)
            {
                // Encoding comes before the newline replacement, so the inserted br tags stay
                // markup while cell text such as "<b>" is shown as text. Only \n is replaced,
                // which matches the breaks NormalizeTableCell produces.
                sb.Append('<').Append(tag).Append('>')
                    .Append(WebUtility.HtmlEncode(GetTableCell(r, c)).Replace("\n", "<br>", StringComparison.Ordinal))
                    .Append("</").Append(tag).Append('>');
            }
            sb.Append("</tr>");
        }
        return sb.Append("</table>").ToString();
    }

    /// <summary>
    /// The bounds check is inclusive of zero and exclusive of the current counts, so it must be
    /// evaluated after any structural change.
    /// </summary>
    private bool IsValidTableCell(int row, int column)
        => row >= 0 && row < _tableRowCount && column >= 0 && column < _tableColumnCount;

    private static TableCellFillStyle NormalizeTableCellFillStyle(TableCellFillStyle style)
    {
        // Any fill kind above Crosshatch, for example a cast from stored data, and Default both
        // collapse to the default style, so the normalizer callers can discard them as unstyled.
        if ((byte)style.FillKind > (byte)TableCellFillKind.Crosshatch || style.FillKind == TableCellFillKind.Default)
        {
            return TableCellFillStyle.Default;
        }
        return style;
    }

    /// <summary>
    /// Entries that are null or fall outside rowCount × columnCount are skipped, and entries that
    /// normalize to the default style are left out. When two entries name the same cell, the later
    /// one wins. A null sequence gives an empty dictionary.
    /// </summary>
    private static Dictionary<(int Row, int Column), TableCellFillStyle> NormalizeTableCellFillStyles(
        IEnumerable<TableCellFillStyleEntry>? entries,
        int rowCount,
        int columnCount)
    {
        var normalized = new Dictionary<(int Row, int Column), TableCellFillStyle>();
        foreach (var entry in entries ?? Array.Empty<TableCellFillStyleEntry>())
        {
            if (entry is null || entry.Row < 0 || entry.Row >= rowCount || entry.Column < 0 || entry.Column >= columnCount)
            {
                continue;
            }
            var style = NormalizeTableCellFillStyle(new TableCellFillStyle(entry.FillKind, entry.PrimaryArgb, entry.SecondaryArgb));
            if (!style.IsDefault)
            {
                normalized[(entry.Row, entry.Column)] = style;
            }
        }
        return normalized;
    }

    /// <summary>
    /// Two maps are equal when they have the same count and each key in the left maps to an equal
    /// value in the right. With equal counts, this one-way check also covers keys missing from the
    /// left.
    /// </summary>
    private static bool TableCellFillStylesEqual(
        IReadOnlyDictionary<(int Row, int Column), TableCellFillStyle> left,
        IReadOnlyDictionary<(int Row, int Column), TableCellFillStyle> right)
    {
        if (left.Count != right.Count)
        {
            return false;
        }
        foreach (var pair in left)
        {
            if (!right.TryGetValue(pair.Key, out var otherValue) || otherValue != pair.Value)
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// A null font family becomes empty and surrounding spaces are trimmed. A size that is not a
    /// finite positive number becomes 0; otherwise it is clamped to 6..4096, so 3 becomes 6, 5000
    /// becomes 4096 and -2 becomes 0.
    /// </summary>
    private static TableCellTextStyle NormalizeTableCellTextStyle(TableCellTextStyle style)
    {
        var fontFamily = (style.FontFamilyName ?? string.Empty).Trim();
        var fontSize = double.IsFinite(style.FontSize) && style.FontSize > 0
            ? Math.Clamp(style.FontSize, 6, 4096)
            : 0;
        // Alignment values beyond Right fall back to Inherit instead of being kept as an unknown
        // enum value.
        var alignment = (byte)style.Alignment <= (byte)TableCellTextAlignment.Right
            ? style.Alignment
            : TableCellTextAlignment.Inherit;
        var normalized = new TableCellTextStyle(
            fontFamily,
            fontSize,
            style.Bold,
            style.Italic,
            style.Underline,
            alignment,
            style.TextArgb);
        // Anything that ends up equal to the default collapses to the shared Default value, which
        // the bulk normalizer then leaves out.
        return normalized.IsDefault ? TableCellTextStyle.Default : normalized;
    }

    /// <summary>
    /// Applies the same skip, normalize and last-wins rules as the fill normalizer, with a null
    /// font family name also read as empty.
    /// </summary>
    private static Dictionary<(int Row, int Column), TableCellTextStyle> NormalizeTableCellTextStyles(
        IEnumerable<TableCellTextStyleEntry>? entries,
        int rowCount,
        int columnCount)
    {
        var normalized = new Dictionary<(int Row, int Column), TableCellTextStyle>();
        foreach (var entry in entries ?? Array.Empty<TableCellTextStyleEntry>())
        {
            if (entry is null || entry.Row < 0 || entry.Row >= rowCount || entry.Column < 0 || entry.Column >= columnCount)
            {
                continue;
            }
            var style = NormalizeTableCellTextStyle(new TableCellTextStyle(
                entry.FontFamilyName ?? string.Empty,
                entry.FontSize,
                entry.Bold,
                entry.Italic,
                entry.Underline,
                entry.Alignment,
                entry.TextArgb));
            if (!style.IsDefault)
            {
                normalized[(entry.Row, entry.Column)] = style;
            }
        }
        return normalized;
    }

    /// <summary>
    /// Same count-then-lookup comparison as the fill version, relying on the text style's !=
    /// operator for value equality.
    /// </summary>
    private static bool TableCellTextStylesEqual(
        IReadOnlyDictionary<(int Row, int Column), TableCellTextStyle> left,
        IReadOnlyDictionary<(int Row, int Column), TableCellTextStyle> right)
    {
        if (left.Count != right.Count)
        {
            return false;
        }
        foreach (var pair in left)
        {
            if (!right.TryGetValue(pair.Key, out var otherValue) || otherValue != pair.Value)
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Keys at or below the inserted row shift down one. Example: inserting at row 2 moves (2,1) to
    /// (3,1) and leaves (1,1) in place.
    /// </summary>
    private bool RemapTableCellFillStylesForInsertedRow(int insertedRow)
        => RemapTableCellFillStyles((row, column) => (row >= insertedRow ? row + 1 : row, column));

    private bool RemapTableCellFillStylesForInsertedColumn(int insertedColumn)
        => RemapTableCellFillStyles((row, column) => (row, column >= insertedColumn ? column + 1 : column));

    /// <summary>
    /// The removed row's styles are dropped and the rows below move up. Example: removing row 2
    /// drops (2,0) and moves (3,0) to (2,0).
    /// </summary>
    private bool RemapTableCellFillStylesForRemovedRow(int removedRow)
        => RemapTableCellFillStyles((row, column) => row == removedRow ? null : (row > removedRow ? row - 1 : row, column));

    private bool RemapTableCellFillStylesForRemovedColumn(int removedColumn)
        => RemapTableCellFillStyles((row, column) => column == removedColumn ? null : (row, column > removedColumn ? column - 1 : column));

    /// <summary>
    /// Builds a new dictionary instead of editing the one being enumerated. Each remap shifts keys
    /// one way and drops at most one row or column, so no two old keys land on the same new key. An
    /// empty map returns false without allocating anything.
    /// </summary>
    private bool RemapTableCellFillStyles(Func<int, int, (int Row, int Column)?> remap)
    {
        if (_tableCellFillStyles.Count == 0)
        {
            return false;
        }

        var changed = false;
        var remapped = new Dictionary<(int, int), TableCellFillStyle>(_tableCellFillStyles.Count);
        foreach (var pair in _tableCellFillStyles)
        {
            var next = remap(pair.Key.Item1, pair.Key.Item2);
            if (next is null)
            {
                changed = true;
                continue;
            }
            // A key counts as changed when it moved or was dropped. If nothing changed, the
            // existing dictionary is kept and false tells the caller to skip the style
            // notification.
            changed |= next.Value.Row != pair.Key.Item1 || next.Value.Column != pair.Key.Item2;
            remapped[next.Value] = pair.Value;
        }

        if (changed)
        {
            _tableCellFillStyles = remapped;
        }
        return changed;
    }

    /// <summary>
    /// These text style remaps mirror the fill remaps, so every structural edit must call both to
    /// keep the two dictionaries on the same cells.
    /// </summary>
    private bool RemapTableCellTextStylesForInsertedRow(int insertedRow)
        => RemapTableCellTextStyles((row, column) => (row >= insertedRow ? row + 1 : row, column));

    private bool RemapTableCellTextStylesForInsertedColumn(int insertedColumn)
        => RemapTableCellTextStyles((row, column) => (row, column >= insertedColumn ? column + 1 : column));

    private bool RemapTableCellTextStylesForRemovedRow(int removedRow)
        => RemapTableCellTextStyles((row, column) => row == removedRow ? null : (row > removedRow ? row - 1 : row, column));

    private bool RemapTableCellTextStylesForRemovedColumn(int removedColumn)
        => RemapTableCellTextStyles((row, column) => column == removedColumn ? null : (row, column > removedColumn ? column - 1 : column));

    /// <summary>
    /// Same rebuild as the fill remap: it returns true and swaps the dictionary only if at least
    /// one key moved or was dropped.
    /// </summary>
    private bool RemapTableCellTextStyles(Func<int, int, (int Row, int Column)?> remap)
    {
        if (_tableCellTextStyles.Count == 0)
        {
            return false;
        }

        var changed = false;
        var remapped = new Dictionary<(int, int), TableCellTextStyle>(_tableCellTextStyles.Count);
        foreach (var pair in _tableCellTextStyles)
        {
            var next = remap(pair.Key.Item1, pair.Key.Item2);
            if (next is null)
            {
                changed = true;
                continue;
            }
            changed |= next.Value.Row != pair.Key.Item1 || next.Value.Column != pair.Key.Item2;
            remapped[next.Value] = pair.Value;
        }

        if (changed)
        {
            _tableCellTextStyles = remapped;
        }
        return changed;
    }

    /// <summary>
    /// CRLF is replaced before lone CR, so "a\r\nb" becomes "a\nb" and not "a\n\nb". Trailing NUL
    /// characters are trimmed, and the result is cut to MaxTableCellCharacters.
    /// </summary>
    private static string NormalizeTableCell(string? value)
    {
        var normalized = (value ?? string.Empty)
            .Replace("\r\n", "\n", StringComparison.Ordinal)
            .Replace('\r', '\n')
            .TrimEnd('\0');
        return normalized.Length > MaxTableCellCharacters
            ? normalized[..MaxTableCellCharacters]
            : normalized;
    }

    /// <summary>
    /// A cell is quoted only if it contains the active delimiter, a quote or a line break, so a
    /// comma in a tab export stays bare. Inner quotes are doubled, so a"b,c exported as CSV becomes
    /// "a""b,c".
    /// </summary>
    private static string EscapeDelimitedCell(string value, char delimiter)
    {
        if (!value.Contains(delimiter)
            && !value.Contains('"')
            && !value.Contains('\n')
            && !value.Contains('\r'))
        {
            return value;
        }

        return "\"" + value.Replace("\"", "\"\"", StringComparison.Ordinal) + "\"";
    }

    private void RaiseTableCellFillStylesChanged() => Raise(nameof(TableCellFillStyles));

    private void RaiseTableCellTextStylesChanged() => Raise(nameof(TableCellTextStyles));

    /// <summary>
    /// Cell text, search text, summary and display name are always raised. Row count, column count
    /// and the header flag are raised only for structural edits, and each style collection only
    /// when its remap reported a change.
    /// </summary>
    private void RaiseTableContentChanged(
        bool structureChanged = false,
        bool fillStylesChanged = false,
        bool textStylesChanged = false)
    {
        Raise(nameof(TableCells));
        Raise(nameof(TableSearchText));
        Raise(nameof(TableSummary));
        Raise(nameof(DisplayName));
        if (structureChanged)
        {
            Raise(nameof(TableRowCount));
            Raise(nameof(TableColumnCount));
            Raise(nameof(TableHasHeaderRow));
        }
        if (fillStylesChanged)
        {
            RaiseTableCellFillStylesChanged();
        }
        if (textStylesChanged)
        {
            RaiseTableCellTextStylesChanged();
        }
    }


    public AudioBoardRole AudioRole
    {
        get => _audioRole;
        set
        {
            // The role index and the role and status labels all depend on the role, so they
            // refresh only when the value actually changes.
            if (!SetField(ref _audioRole, value, nameof(AudioRole))) { return; }
            Raise(nameof(AudioRoleIndex));
            Raise(nameof(AudioRoleLabel));
            Raise(nameof(AudioStatusLabel));
        }
    }

    public int AudioRoleIndex
    {
        get => (int)AudioRole;
        // The setter maps only the value 1 to SoundEffect. Any other value, including out-of-range
        // ones, selects Music.
        set => AudioRole = value == 1 ? AudioBoardRole.SoundEffect : AudioBoardRole.Music;
    }

    public double? AudioDurationSeconds
    {
        get => _audioDurationSeconds;
        set
        {
            // A null, non-finite, zero or negative duration is stored as null, which the label
            // shows as "--:--".
            var normalized = value is { } seconds && double.IsFinite(seconds) && seconds > 0
                ? seconds
                : (double?)null;
            if (SetField(ref _audioDurationSeconds, normalized, nameof(AudioDurationSeconds)))
            {
                Raise(nameof(AudioDurationLabel));
            }
        }
    }

    public double AudioVolume
    {
        get => _audioVolume;
        set
        {
            // A non-finite value resets to full volume (1.0), and any other value is clamped to
            // 0..1.
            var normalized = double.IsFinite(value) ? Math.Clamp(value, 0.0, 1.0) : 1.0;
            if (!SetField(ref _audioVolume, normalized, nameof(AudioVolume))) { return; }
            Raise(nameof(AudioVolumePercent));
            Raise(nameof(AudioPlaybackFlagsLabel));
        }
    }

    public double AudioVolumePercent
    {
        get => AudioVolume * 100.0;
        // Percent is divided into the 0..1 scale and then goes through the AudioVolume clamp, so
        // 150 stores 1.0 and -20 stores 0.
        set => AudioVolume = value / 100.0;
    }

    public bool AudioLoop
    {
        get => _audioLoop;
        set
        {
            if (SetField(ref _audioLoop, value, nameof(AudioLoop)))
            {
                Raise(nameof(AudioPlaybackFlagsLabel));
            }
        }
    }

    public double? AudioLastPlaybackPositionSeconds
    {
        get => _audioLastPlaybackPositionSeconds;
        set
        {
            // The position is clamped to the duration known at the time it is set; with no
            // duration the upper bound is effectively unlimited. A non-finite input clears the
            // position. Later changes to the duration do not re-clamp a stored position, so set
            // the duration first.
            var maximum = AudioDurationSeconds ?? double.MaxValue;
            double? normalized = value is { } seconds && double.IsFinite(seconds)
                ? Math.Clamp(seconds, 0, maximum)
                : null;
            if (SetField(ref _audioLastPlaybackPositionSeconds, normalized, nameof(AudioLastPlaybackPositionSeconds)))
            {
                Raise(nameof(AudioSavedPositionLabel));
            }
        }
    }

    public bool IsAudioPlaybackActive
    {
        get => _isAudioPlaybackActive;
        // Active and playing are separate flags. The status label reads playing first, then
        // active, so active without playing shows as paused.
        internal set
        {
            if (!SetField(ref _isAudioPlaybackActive, value, nameof(IsAudioPlaybackActive))) { return; }
            Raise(nameof(AudioStatusLabel));
        }
    }

    public bool IsAudioPlaying
    {
        get => _isAudioPlaying;
        internal set
        {
            if (!SetField(ref _isAudioPlaying, value, nameof(IsAudioPlaying))) { return; }
            Raise(nameof(AudioStatusLabel));
        }
    }

    /// <summary>
    /// The file checks hit the disk on every read. Playback counts as possible with a materialized
    /// file, an existing file at Path, a package media source path, or both a package path and an
    /// asset id.
    /// </summary>
    public bool CanPlayAudio => Kind == BoardObjectKind.Audio &&
        !IsMissing &&
        !IsUnsupported &&
        (File.Exists(PackedAudioMaterializedPath) ||
            File.Exists(Path) ||
            InRefPackageMediaSource.IsPackageMediaSource(Path) ||
            (!string.IsNullOrWhiteSpace(PackedPackagePath) && !string.IsNullOrWhiteSpace(PackedAssetId)));

    public string AudioRoleLabel => AudioRole == AudioBoardRole.SoundEffect ? "Sound Effect" : "Music";

    public string AudioDisplayLabel
    {
        get
        {
            if (!string.IsNullOrWhiteSpace(Name)) { return Name; }
            // A display name wins, then the packed original name without its extension, then the
            // file name from Path, and finally the role label.
            if (!string.IsNullOrWhiteSpace(PackedOriginalName)) { return System.IO.Path.GetFileNameWithoutExtension(PackedOriginalName) ?? "Audio"; }
            if (!string.IsNullOrWhiteSpace(Path))
            {
                // The catch keeps the label from throwing if the path string cannot be parsed, and
                // falls through to the role label.
                try { return System.IO.Path.GetFileNameWithoutExtension(Path) ?? "Audio"; }
                catch { }
            }
            return AudioRoleLabel;
        }
    }

    public string AudioFormatLabel
    {
        get
        {
            // The packed extension wins over the extension read from Path. Example: ".mp3" becomes
            // "MP3", and a blank extension shows "AUDIO".
            var extension = !string.IsNullOrWhiteSpace(PackedExtension)
                ? PackedExtension
                : InRefPackageMediaSource.GetLogicalExtension(Path);
            return string.IsNullOrWhiteSpace(extension) ? "AUDIO" : extension.TrimStart('.').ToUpperInvariant();
        }
    }

    public string AudioDurationLabel => FormatAudioTime(AudioDurationSeconds);

    public string AudioSavedPositionLabel => FormatAudioTime(AudioLastPlaybackPositionSeconds);

    /// <summary>
    /// Math.Round uses round-half-to-even by default, so a volume of 0.125 shows "12%". The loop
    /// suffix is added only when looping is on.
    /// </summary>
    public string AudioPlaybackFlagsLabel => string.Concat(
        $"{Math.Round(AudioVolume * 100.0):0}%",
        AudioLoop ? " · Loop" : string.Empty);

    /// <summary>
    /// The checks run in order: missing, unsupported, not playable, playing, paused, then ready
    /// with the role.
    /// </summary>
    public string AudioStatusLabel => IsMissing ? "Missing source"
        : IsUnsupported ? "Unsupported audio"
        : !CanPlayAudio ? "Playback unavailable"
        : IsAudioPlaying ? "Playing"
        : IsAudioPlaybackActive ? "Paused"
        : "Ready · " + AudioRoleLabel;

    /// <summary>
    /// A package media source string built from the packed fields wins, then the materialized file
    /// path, then Path. The result is empty when none is set.
    /// </summary>
    public string GetPreferredAudioSource()
    {
        var packageSource = InRefPackageMediaSource.Create(
            PackedPackagePath,
            PackedAssetId,
            PackedExtension,
            PackedOriginalName);
        if (!string.IsNullOrWhiteSpace(packageSource)) { return packageSource; }
        if (!string.IsNullOrWhiteSpace(PackedAudioMaterializedPath)) { return PackedAudioMaterializedPath!; }
        return Path ?? string.Empty;
    }

    /// <summary>
    /// Every null argument is stored as an empty string. The labels and availability flags that
    /// read these fields are raised afterwards, because they are computed properties.
    /// </summary>
    public void ConfigurePackedAudio(
        string packedAssetId,
        string originalName,
        string mimeType,
        string extension,
        string contentHash,
        string? sourcePathHint = null,
        string? audioMaterializedPath = null)
    {
        PackedAssetId = packedAssetId ?? string.Empty;
        PackedOriginalName = originalName ?? string.Empty;
        PackedMimeType = mimeType ?? string.Empty;
        PackedExtension = extension ?? string.Empty;
        PackedContentHash = contentHash ?? string.Empty;
        PackedSourcePathHint = sourcePathHint ?? string.Empty;
        PackedAudioMaterializedPath = audioMaterializedPath ?? string.Empty;
        Raise(nameof(CanPlayAudio));
        Raise(nameof(AudioDisplayLabel));
        Raise(nameof(AudioFormatLabel));
        Raise(nameof(AudioStatusLabel));
        Raise(nameof(DisplayName));
        Raise(nameof(ImageLabel));
    }

    internal static string FormatAudioTime(double? seconds)
    {
        // Null, non-finite or negative input shows "--:--". Otherwise 75 seconds gives "1:15" and
        // 3725 seconds gives "1:02:05", since the hour field appears only from one hour up.
        if (seconds is not { } value || !double.IsFinite(value) || value < 0) { return "--:--"; }
        var span = TimeSpan.FromSeconds(value);
        return span.TotalHours >= 1 ? span.ToString(@"h\:mm\:ss") : span.ToString(@"m\:ss");
    }

    public bool ImageTitleVisible
    {
        get => _imageTitleVisible;
        set => SetField(ref _imageTitleVisible, value, nameof(ImageTitleVisible));
    }

    /// <summary>ARGB around this image rect; 0 = off.</summary>
    public uint ImageFrameArgb
    {
        get => _imageFrameArgb;
        set
        {
            // A real change clears the cached brush, so the next ImageFrameBrush read rebuilds it
            // from the new colour.
            if (!SetField(ref _imageFrameArgb, value, nameof(ImageFrameArgb)))
            {
                return;
            }

            _imageFrameBrush = null;
            Raise(nameof(ImageFrameEnabled));
            Raise(nameof(ImageFrameHex));
            Raise(nameof(ImageFrameBrush));
        }
    }

    public bool ImageFrameEnabled
    {
        get => ImageFrameArgb != 0;
        set
        {
            // Turning the frame on fills in the default colour and thickness only where they are
            // unset, so an existing colour survives. Turning it off zeroes both.
            if (value)
            {
                if (ImageFrameArgb == 0)
                {
                    ImageFrameArgb = DefaultImageFrameArgb;
                }

                if (ImageFrameThicknessPx <= 0)
                {
                    ImageFrameThicknessPx = DefaultImageFrameThicknessPx;
                }
            }
            else
            {
                ImageFrameArgb = 0;
                ImageFrameThicknessPx = 0;
            }
        }
    }

    public string ImageFrameHex
    {
        // When the frame is off, the default colour is shown, so an editor always has a colour to
        // offer. Example: 0xFF336699 is formatted as "#FF336699".
        get => $"#{(ImageFrameArgb == 0 ? DefaultImageFrameArgb : ImageFrameArgb):X8}";
        set
        {
            // Text that cannot be parsed is ignored. A parsed zero becomes the default colour, so
            // the hex field cannot switch the frame off. A missing thickness is filled in so the
            // frame shows at once.
            if (!TryParseArgbHex(value, out var argb))
            {
                return;
            }

            if (argb == 0)
            {
                argb = DefaultImageFrameArgb;
            }

            ImageFrameArgb = argb;
            if (ImageFrameThicknessPx <= 0)
            {
                ImageFrameThicknessPx = DefaultImageFrameThicknessPx;
            }
        }
    }

    /// <summary>Colour resolved from <see cref="ImageFrameArgb"/> for chip / popup previews.</summary>
    public System.Windows.Media.Brush ImageFrameBrush =>
        _imageFrameBrush ??= CreateBrush(ImageFrameArgb == 0 ? DefaultImageFrameArgb : ImageFrameArgb);

    /// <summary>Readable on-screen stroke width for thin / sub-pixel frames while editing.</summary>
    public double ImageFramePreviewStrokeThickness =>
        Math.Clamp(ImageFrameThicknessPx > 0 ? ImageFrameThicknessPx : DefaultImageFrameThicknessPx, 1, 12);

    public double ImageFrameThicknessPx
    {
        get => _imageFrameThicknessPx;
        set
        {
            // Non-finite and negative widths become 0, which means no frame width, and widths
            // above 256 are capped at 256.
            var normalized = value;
            if (!double.IsFinite(normalized))
            {
                normalized = 0;
            }

            if (normalized < 0)
            {
                normalized = 0;
            }

            if (normalized > 256)
            {
                normalized = 256;
            }

            if (SetField(ref _imageFrameThicknessPx, normalized, nameof(ImageFrameThicknessPx)))
            {
                Raise(nameof(ImageFramePreviewStrokeThickness));
            }
        }
    }

    public bool ImageStrikeThrough
    {
        get => _imageStrikeThrough;
        set => SetField(ref _imageStrikeThrough, value, nameof(ImageStrikeThrough));
    }

    public double CropU0 => _cropU0;
    public double CropV0 => _cropV0;
    public double CropU1 => _cropU1;
    public double CropV1 => _cropV1;

    /// <summary>
    /// Edges are normalized 0..1 values. An inverted pair yields zero size instead of a negative
    /// one, so U0 0.8 with U1 0.6 gives width 0.
    /// </summary>
    public Rect CropRectNormalized => new(_cropU0, _cropV0, Math.Max(0, _cropU1 - _cropU0), Math.Max(0, _cropV1 - _cropV0));

    /// <summary>
    /// A crop counts as present when any edge differs, within NearlyEq tolerance, from the full 0,0
    /// to 1,1 rectangle.
    /// </summary>
    public bool HasCrop =>
        !NearlyEq(_cropU0, 0) || !NearlyEq(_cropV0, 0) || !NearlyEq(_cropU1, 1) || !NearlyEq(_cropV1, 1);

    public void ResetCrop() => SetCropNormalized(0, 0, 1, 1);

    /// <summary>
    /// The rectangle's width and height are turned into right and bottom edges, so Rect(0.1, 0.2,
    /// 0.5, 0.5) gives edges 0.1, 0.2, 0.6, 0.7.
    /// </summary>
    public void SetCropNormalized(Rect r) => SetCropNormalized(r.X, r.Y, r.X + r.Width, r.Y + r.Height);
}
