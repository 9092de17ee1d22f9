/*
 * Holds at most one captured style, which Copy replaces only when the source can be captured.
 * PasteTo applies that style to each distinct, non-null compatible target and reports how many
 * targets were compatible and how many actually changed.
 */
using System.Collections.Generic;
using System.Linq;
using InRef.ViewModels;

namespace InRef.Systems.Boards.Application;

internal sealed class BoardItemStyleClipboard
{
    private BoardItemStyleSnapshot? _style;

    internal bool HasStyle => _style != null;

    /// <summary>
    /// Both labels fall back to fixed text while no style has been copied.
    /// </summary>
    internal string SourceDisplayName => _style?.SourceDisplayName ?? string.Empty;

    internal string SourceKindLabel => _style?.SourceKindLabel ?? "object";

    internal bool CanCopy(ImageItemViewModel? source)
    {
        return source != null && BoardItemStyleSnapshot.CanCapture(source);
    }

    internal bool Copy(ImageItemViewModel? source)
    {
        if (source == null || !BoardItemStyleSnapshot.CanCapture(source))
        {
            return false;
        }

        _style = BoardItemStyleSnapshot.Capture(source);
        return true;
    }

    internal bool CanPasteTo(IEnumerable<ImageItemViewModel>? targets)
    {
        return _style != null &&
            targets != null &&
            targets.Any(_style.CanApplyTo);
    }

    internal BoardItemStylePasteResult PasteTo(IEnumerable<ImageItemViewModel>? targets)
    {
        if (_style == null || targets == null)
        {
            // With nothing copied, or no targets, the result is the default, with both counts at
            // zero.
            return default;
        }

        int compatibleCount = 0;
        int changedCount = 0;
        // Nulls are dropped and duplicates removed, so each item is counted and changed at most
        // once; changedCount only grows when ApplyTo reports a change.
        foreach (ImageItemViewModel target in targets.Where(target => target != null).Distinct())
        {
            if (!_style.CanApplyTo(target))
            {
                continue;
            }

            compatibleCount++;
            if (_style.ApplyTo(target))
            {
                changedCount++;
            }
        }

        return new BoardItemStylePasteResult(compatibleCount, changedCount);
    }
}

internal readonly record struct BoardItemStylePasteResult(
    int CompatibleCount,
    int ChangedCount);
