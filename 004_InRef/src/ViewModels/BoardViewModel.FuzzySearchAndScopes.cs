/*
 * Matches outliner search queries against item text and supplies the scope objects that end the
 * board's batched operations. IsOutlinerFuzzyMatch normalizes both strings with
 * NormalizeOutlinerFuzzyText and then tries, from strict to loose: plain substring, space-free
 * substring, per-word ordered subsequence or bounded edit distance, and finally a subsequence
 * across the whole compacted name. It stops at the first test that passes. Query tokens come from
 * TokenizeOutlinerQuery, which keeps key:"quoted value" pairs intact, and type words are folded to
 * canonical names like those GetOutlinerKindSearchText produces. Each IDisposable scope hands its
 * End call back to the board at most once, however often Dispose is called.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading;
using InRef.Foundation;
using Rect = System.Windows.Rect;

namespace InRef.ViewModels;

public sealed partial class BoardViewModel : ObservableObject, InRef.Services.IColorPaletteHost
{
    /// <summary>
    /// Returns true on the first passing test. Example: candidate "Background Layer" normalizes to
    /// "background layer" and query "bkg" is not a substring. The word "background" holds b, k and
    /// g in order, spanning 5 characters against a limit of 9, so it matches.
    /// </summary>
    private static bool IsOutlinerFuzzyMatch(string candidate, string query)
    {
        var normalizedCandidate = NormalizeOutlinerFuzzyText(candidate);
        var normalizedQuery = NormalizeOutlinerFuzzyText(query);
        // A query with no letters or digits, such as "#", normalizes to empty. It then falls back
        // to a case-insensitive raw substring test on the trimmed query, and a blank query never
        // matches.
        if (normalizedQuery.Length == 0)
        {
            return !string.IsNullOrWhiteSpace(query) &&
                   (candidate ?? string.Empty).Contains(query.Trim(), StringComparison.OrdinalIgnoreCase);
        }

        if (normalizedCandidate.Length == 0)
        {
            return false;
        }

        if (normalizedCandidate.Contains(normalizedQuery, StringComparison.Ordinal))
        {
            return true;
        }

        // Removing spaces lets spacing differ on either side: "hero shot" finds "heroshot" and
        // "heroshot" finds "Hero Shot".
        var compactQuery = normalizedQuery.Replace(" ", string.Empty, StringComparison.Ordinal);
        var compactCandidate = normalizedCandidate.Replace(" ", string.Empty, StringComparison.Ordinal);
        if (compactQuery.Length == 0)
        {
            return true;
        }

        if (compactCandidate.Contains(compactQuery, StringComparison.Ordinal))
        {
            return true;
        }

        // A single-character query matches only by substring, because the looser tests below would
        // accept almost any name.
        if (compactQuery.Length == 1)
        {
            return false;
        }

        // Each word of the candidate is tried on its own. Edit distance is used only for queries
        // of three or more characters, so a two-character query needs an ordered subsequence
        // within one word.
        foreach (var part in normalizedCandidate.Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            if (IsOrderedOutlinerSubsequence(part, compactQuery) ||
                (compactQuery.Length >= 3 && HasBoundedOutlinerEditDistance(part, compactQuery)))
            {
                return true;
            }
        }

        // This last resort lets a query span word boundaries. Example: "hs" fails against both
        // "hero" and "shot" alone, but in "heroshot" h sits at 0 and s at 4, a span of 5 within
        // the limit of 6.
        return IsOrderedOutlinerSubsequence(compactCandidate, compactQuery);
    }

    /// <summary>
    /// Decomposes to FormD and drops non-spacing marks, so accented letters fold to their base
    /// letters, then lowercases invariantly. Each run of other characters becomes one space between
    /// words. Example: "Café_Photo--01" becomes "cafe photo 01".
    /// </summary>
    private static string NormalizeOutlinerFuzzyText(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        var normalized = value.Normalize(NormalizationForm.FormD);
        var result = new StringBuilder(normalized.Length);
        var pendingSeparator = false;
        foreach (var current in normalized)
        {
            if (CharUnicodeInfo.GetUnicodeCategory(current) == UnicodeCategory.NonSpacingMark)
            {
                continue;
            }

            if (char.IsLetterOrDigit(current))
            {
                if (pendingSeparator && result.Length > 0)
                {
                    result.Append(' ');
                }
                result.Append(char.ToLowerInvariant(current));
                pendingSeparator = false;
            }
            else
            {
                // The flag is set only once some output exists, and the space is written only
                // before the next kept character, so leading and trailing separators vanish.
                pendingSeparator = result.Length > 0;
            }
        }

        return result.ToString();
    }

    /// <summary>
    /// Matches the query characters greedily at their leftmost positions in order. It needs at
    /// least two query characters and a candidate at least as long. The matched span, from the
    /// greedy first to last hit rather than the tightest window, must not exceed max(len+4, len*3):
    /// 6 for a 2-character query, 15 for a 5-character one.
    /// </summary>
    private static bool IsOrderedOutlinerSubsequence(string candidate, string query)
    {
        if (query.Length < 2 || candidate.Length < query.Length)
        {
            return false;
        }

        var queryIndex = 0;
        var firstMatch = -1;
        var lastMatch = -1;
        for (var i = 0; i < candidate.Length && queryIndex < query.Length; i++)
        {
            if (candidate[i] != query[queryIndex])
            {
                continue;
            }

            firstMatch = firstMatch < 0 ? i : firstMatch;
            lastMatch = i;
            queryIndex++;
        }

        return queryIndex == query.Length &&
               lastMatch - firstMatch + 1 <= Math.Max(query.Length + 4, query.Length * 3);
    }

    /// <summary>
    /// Levenshtein distance over two rolling rows, allowing 1 edit for queries up to 4 characters,
    /// 2 for 5 to 8, and 3 beyond. Example: word "photo" against query "photp" (5 characters, limit
    /// 2) differs by one substitution and matches.
    /// </summary>
    private static bool HasBoundedOutlinerEditDistance(string candidate, string query)
    {
        var maxEdits = query.Length <= 4 ? 1 : query.Length <= 8 ? 2 : 3;
        // The length gap is a lower bound on the distance, so a larger gap fails before any row is
        // built.
        if (Math.Abs(candidate.Length - query.Length) > maxEdits)
        {
            return false;
        }

        var previous = new int[query.Length + 1];
        var current = new int[query.Length + 1];
        for (var j = 0; j <= query.Length; j++)
        {
            previous[j] = j;
        }

        for (var i = 1; i <= candidate.Length; i++)
        {
            current[0] = i;
            var rowMinimum = current[0];
            for (var j = 1; j <= query.Length; j++)
            {
                var substitutionCost = candidate[i - 1] == query[j - 1] ? 0 : 1;
                current[j] = Math.Min(Math.Min(previous[j] + 1, current[j - 1] + 1), previous[j - 1] + substitutionCost);
                rowMinimum = Math.Min(rowMinimum, current[j]);
            }

            // No cell in a later row can fall below this row's minimum, so once every cell exceeds
            // the limit the final distance must too.
            if (rowMinimum > maxEdits)
            {
                return false;
            }
            (previous, current) = (current, previous);
        }

        // After the last swap, previous holds the final row.
        return previous[query.Length] <= maxEdits;
    }

    /// <summary>
    /// A filter value that cannot be parsed matches nothing rather than being ignored.
    /// </summary>
    private static bool MatchesBooleanFilter(string value, bool actual)
    {
        if (!TryParseOutlinerBoolean(value, out var expected))
        {
            return false;
        }

        return actual == expected;
    }

    /// <summary>
    /// Accepts yes, true, on or 1 and no, false, off or 0, trimmed and ignoring case. Null is
    /// treated as empty and rejected, and result is false whenever parsing fails.
    /// </summary>
    private static bool TryParseOutlinerBoolean(string value, out bool result)
    {
        switch ((value ?? string.Empty).Trim().ToLowerInvariant())
        {
            case "yes":
            case "true":
            case "on":
            case "1":
                result = true;
                return true;
            case "no":
            case "false":
            case "off":
            case "0":
                result = false;
                return true;
        }

        result = false;
        return false;
    }

    /// <summary>
    /// Joins with "/" the non-blank names of the folders from EnumerateOutlinerFolderAncestors,
    /// taken in reverse of the order they are yielded and preferring DisplayName over Name. A
    /// folder item appends its own name, so its path includes itself. Returns empty when no names
    /// remain.
    /// </summary>
    private string GetOutlinerFolderPath(ImageItemViewModel item)
    {
            var parts = new List<string>(EnumerateOutlinerFolderAncestors(item)
                .Select(folder => folder.DisplayName ?? folder.Name ?? string.Empty)
                .Where(name => !string.IsNullOrWhiteSpace(name))
                .Reverse());

            if (OutlinerItemKinds.IsFolder(item.Kind))
            {
                var selfName = item.DisplayName ?? item.Name ?? string.Empty;
                if (!string.IsNullOrWhiteSpace(selfName))
                {
                    parts.Add(selfName);
                }
            }

            return parts.Count == 0 ? string.Empty : string.Join("/", parts);
    }

    private static IEnumerable<string> TokenizeOutlinerQuery(string query)
    {
        // The alternatives are tried in order: key:"quoted value", then "quoted phrase", then any
        // non-space run. So `type:"flow box" "hero shot" red` yields three tokens, and an unclosed
        // quote falls to the plain non-space form. Quotes stay in the tokens.
        foreach (System.Text.RegularExpressions.Match match in System.Text.RegularExpressions.Regex.Matches(query ?? string.Empty, @"(?:[A-Za-z]+:""[^""]+""|""[^""]+""|\S+)"))
        {
            var token = match.Value.Trim();
            if (!string.IsNullOrWhiteSpace(token))
            {
                yield return token;
            }
        }
    }

    /// <summary>
    /// Strips one pair of quotes only when the whole token is wrapped. `"hero shot"` becomes hero
    /// shot, `type:"x"` stays as it is, and `""` becomes empty.
    /// </summary>
    private static string UnquoteOutlinerToken(string value)
    {
            var text = value?.Trim() ?? string.Empty;
            return text.Length >= 2 && text[0] == '"' && text[^1] == '"'
                ? text[1..^1]
                : text;
    }

    /// <summary>
    /// Reports whether OutlinerSearchText holds any key:value token whose key equals one of
    /// fieldNames, ignoring case. Tokens without a colon, or starting with one, have no key and are
    /// skipped.
    /// </summary>
    private bool OutlinerSearchUsesStructuredField(params string[] fieldNames)
    {
            if (string.IsNullOrWhiteSpace(OutlinerSearchText) || fieldNames.Length == 0)
            {
                return false;
            }

            foreach (var token in TokenizeOutlinerQuery(OutlinerSearchText))
            {
                var separatorIndex = token.IndexOf(':');
                if (separatorIndex <= 0)
                {
                    continue;
                }

                var key = token[..separatorIndex].Trim();
                if (fieldNames.Any(field => string.Equals(field, key, StringComparison.OrdinalIgnoreCase)))
                {
                    return true;
                }
            }

            return false;
    }

    /// <summary>
    /// Folds plurals and synonyms onto one type word: "Flow-Box" and "shapes" both become "shape".
    /// Unknown words pass through trimmed and lowercased.
    /// </summary>
    private static string NormalizeOutlinerTypeToken(string value)
    {
            return (value ?? string.Empty).Trim().ToLowerInvariant() switch
            {
                "image" or "images" => "image",
                "text" or "label" or "labels" => "text",
                "note" or "notes" => "note",
                "stroke" or "strokes" or "drawing" or "draw" => "stroke",
                "frame" or "frames" => "frame",
                "group" or "groups" => "group",
                "shape" or "shapes" or "flow" or "flowbox" or "flow-box" => "shape",
                "empty" or "empties" => "empty",
                "icon" or "icons" => "icon",
                "table" or "tables" or "grid" or "spreadsheet" => "table",
                "folder" or "folders" => "folder",
                "video" or "videos" => "video",
                "model" or "models" => "model",
                "audio" or "audios" or "clip" or "clips" => "audio",
                _ => (value ?? string.Empty).Trim().ToLowerInvariant()
            };
    }

    /// <summary>
    /// Frame reports "group", in line with BoardObjectKindCompatibility treating Frame as Group at
    /// runtime, and FlowBox shares "shape" with Shape. Folder kinds are recognized through
    /// OutlinerItemKinds.IsFolder. Any other kind falls back to its enum name, with its case
    /// unchanged.
    /// </summary>
    private static string GetOutlinerKindSearchText(ImageItemViewModel.BoardObjectKind kind)
    {
            return kind switch
            {
                ImageItemViewModel.BoardObjectKind.Image => "image",
                ImageItemViewModel.BoardObjectKind.Video => "video",
                ImageItemViewModel.BoardObjectKind.Audio => "audio",
                ImageItemViewModel.BoardObjectKind.Text => "text",
                ImageItemViewModel.BoardObjectKind.Frame => "group",
                ImageItemViewModel.BoardObjectKind.FlowBox => "shape",
                ImageItemViewModel.BoardObjectKind.Shape => "shape",
                ImageItemViewModel.BoardObjectKind.Group => "group",
                ImageItemViewModel.BoardObjectKind.Note => "note",
                ImageItemViewModel.BoardObjectKind.Stroke => "stroke",
                ImageItemViewModel.BoardObjectKind.Empty => "empty",
                ImageItemViewModel.BoardObjectKind.Icon => "icon",
                ImageItemViewModel.BoardObjectKind.Table => "table",
                _ when OutlinerItemKinds.IsFolder(kind) => "folder",
                _ => kind.ToString()
            };
    }

    private sealed class SelectionUpdateBatch : IDisposable
    {
        private BoardViewModel _owner;

        public SelectionUpdateBatch(BoardViewModel owner)
        {
            _owner = owner;
        }

        public void Dispose()
        {
            // Swapping the owner out atomically means repeated or concurrent Dispose calls end the
            // batch at most once.
            var owner = Interlocked.Exchange(ref _owner, null);
            owner?.EndSelectionUpdateBatch();
        }
    }

    /// <summary>
    /// Ends an interactive position batch through the same at-most-once Dispose.
    /// </summary>
    private sealed class InteractivePositionBatch : IDisposable
    {
        private BoardViewModel _owner;

        public InteractivePositionBatch(BoardViewModel owner)
        {
            _owner = owner;
        }

        public void Dispose()
        {
            var owner = Interlocked.Exchange(ref _owner, null);
            owner?.EndInteractivePositionBatch();
        }
    }

    public sealed class CommandSearchCanvasEntry
    {
        public Guid ItemId { get; }
        public string Title { get; }
        public string Group { get; }
        public string SearchText { get; }

        /// <summary>
        /// Null strings become empty, so search code can read all three without null checks.
        /// </summary>
        public CommandSearchCanvasEntry(Guid itemId, string title, string group, string searchText)
        {
            ItemId = itemId;
            Title = title ?? string.Empty;
            Group = group ?? string.Empty;
            SearchText = searchText ?? string.Empty;
        }
    }

    /// <summary>
    /// Ends a bulk load and then releases the notification scope supplied with it.
    /// </summary>
    private sealed class BulkLoadScope : IDisposable
    {
        private BoardViewModel _owner;
        private IDisposable _notificationScope;

        public BulkLoadScope(BoardViewModel owner, IDisposable notificationScope)
        {
            _owner = owner;
            _notificationScope = notificationScope;
        }

        public void Dispose()
        {
            var owner = Interlocked.Exchange(ref _owner, null);
            try
            {
                owner?.EndBulkLoad();
            }
            finally
            {
                // Disposed in finally, so the notification scope closes even if EndBulkLoad
                // throws.
                _notificationScope?.Dispose();
                _notificationScope = null;
            }
        }
    }

    /// <summary>
    /// Ends a feedback mutation through the same at-most-once Dispose.
    /// </summary>
    private sealed class FeedbackMutationScope : IDisposable
    {
        private BoardViewModel _owner;

        public FeedbackMutationScope(BoardViewModel owner)
        {
            _owner = owner;
        }

        public void Dispose()
        {
            var owner = Interlocked.Exchange(ref _owner, null);
            owner?.EndFeedbackMutation();
        }
    }

    /// <summary>
    /// Ends an auto-arrange batch through the same at-most-once Dispose.
    /// </summary>
    private sealed class AutoArrangeBatch : IDisposable
    {
        private BoardViewModel _owner;

        public AutoArrangeBatch(BoardViewModel owner)
        {
            _owner = owner;
        }

        public void Dispose()
        {
            var owner = Interlocked.Exchange(ref _owner, null);
            owner?.EndAutoArrangeBatch();
        }
    }

    /// <summary>
    /// Combines an auto-arrange batch and an outliner batch into one scope. Both are taken out
    /// atomically, so a second Dispose does nothing.
    /// </summary>
    private sealed class HierarchyMutationBatch : IDisposable
    {
        private IDisposable _autoArrangeBatch;
        private IDisposable _outlinerBatch;

        public HierarchyMutationBatch(IDisposable autoArrangeBatch, IDisposable outlinerBatch)
        {
            _autoArrangeBatch = autoArrangeBatch;
            _outlinerBatch = outlinerBatch;
        }

        public void Dispose()
        {
            var autoArrangeBatch = Interlocked.Exchange(ref _autoArrangeBatch, null);
            var outlinerBatch = Interlocked.Exchange(ref _outlinerBatch, null);
            // The auto-arrange batch ends before the outliner batch.
            autoArrangeBatch?.Dispose();
            outlinerBatch?.Dispose();
        }
    }

    /// <summary>
    /// Ends an outliner reaction batch through the same at-most-once Dispose.
    /// </summary>
    private sealed class OutlinerReactionBatch : IDisposable
    {
        private BoardViewModel _owner;

        public OutlinerReactionBatch(BoardViewModel owner)
        {
            _owner = owner;
        }

        public void Dispose()
        {
            var owner = Interlocked.Exchange(ref _owner, null);
            owner?.EndOutlinerReactionBatch();
        }
    }

    public enum OutlinerSortMode
    {
        Manual,
        Alphabetical
    }
}

/// <summary>
/// A value-equal snapshot pairing the visible world rectangle with the world-to-screen scale.
/// </summary>
public readonly record struct ViewportState(Rect VisibleWorldRect, double WorldToScreenScale);
