/*
 * Keeps hyperlink spans over a plain text string consistent and launchable. NormalizeTarget
 * reduces a typed target to a full local path or an absolute http, https or mailto URI. Every
 * public span operation returns its result through NormalizeSpans, so callers always get spans
 * that are in range, sorted and non-overlapping. DetectUrls, ApplyLink, RemoveLinksInRange and
 * AdjustForTextChange build on that pass. A side table marks individual span instances as trusted
 * for local launches. Because spans are rebuilt with `with`, each rebuild copies that mark
 * explicitly, and TryLaunch passes it on to ExternalLaunchPolicy.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using InRef.Models;

namespace InRef.Services;

public static class TextHyperlinkService
{
    /// <summary>
    /// Trust markers are keyed by span reference, not by record value, so an equal span built
    /// elsewhere is not trusted. Weak keys let a marker disappear together with its span.
    /// </summary>
    private static readonly ConditionalWeakTable<TextHyperlinkSpan, ExplicitLocalLaunchTrust> TrustedLocalLinks = [];
    private static readonly Regex LinkCandidateRegex = new(
        @"(?<![\w@])(?:https?://[^\s<>\""']+|www\.[^\s<>\""']+|mailto:[^\s<>\""']+|[a-z0-9._%+\-]+@[a-z0-9.\-]+\.[a-z]{2,}|(?:[a-z0-9](?:[a-z0-9\-]{0,61}[a-z0-9])?\.)+[a-z]{2,}(?:/[^\s<>\""']*)?)",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant,
        TimeSpan.FromMilliseconds(100));
    private static readonly Regex EmailRegex = new(
        @"^[a-z0-9._%+\-]+@[a-z0-9.\-]+\.[a-z]{2,}$",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant,
        TimeSpan.FromMilliseconds(100));
    /// <summary>
    /// Each label is 1 to 63 characters with no leading or trailing hyphen, followed by an
    /// alphabetic suffix of 2 or more letters and an optional path without whitespace.
    /// </summary>
    private static readonly Regex DomainRegex = new(
        @"^(?:[a-z0-9](?:[a-z0-9\-]{0,61}[a-z0-9])?\.)+[a-z]{2,}(?:/[^\s]*)?$",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant,
        TimeSpan.FromMilliseconds(100));
    /// <summary>
    /// TrimEnd strips any run of these characters, so "x.com)." becomes "x.com".
    /// </summary>
    private static readonly char[] TrailingUrlPunctuation = ['.', ',', ';', ':', '!', '?', ')', ']', '}'];

    public static string? NormalizeTarget(string? target)
    {
        var trimmed = target?.Trim();
        if (string.IsNullOrWhiteSpace(trimmed) || trimmed.Any(char.IsControl))
            return null;

        try
        {
            // Drive and UNC paths are tested before URI parsing so they stay paths. GetFullPath
            // collapses "..", and a path that throws yields null.
            if (Path.IsPathFullyQualified(trimmed))
                return Path.GetFullPath(trimmed);
        }
        catch
        {
            return null;
        }

        if (EmailRegex.IsMatch(trimmed))
            trimmed = "mailto:" + trimmed;
        else if (trimmed.StartsWith("www.", StringComparison.OrdinalIgnoreCase) || DomainRegex.IsMatch(trimmed))
            trimmed = "https://" + trimmed;

        if (!Uri.TryCreate(trimmed, UriKind.Absolute, out var uri))
            return null;
        if (uri.IsFile)
        {
            try
            {
                return Path.IsPathFullyQualified(uri.LocalPath)
                    ? Path.GetFullPath(uri.LocalPath)
                    : null;
            }
            catch
            {
                return null;
            }
        }

        // Only mailto URIs reach the slice, so trimmed is at least "mailto:" long. An http(s) URI
        // with an empty host is rejected.
        return uri.Scheme is "http" or "https"
            ? !string.IsNullOrWhiteSpace(uri.Host) ? uri.AbsoluteUri : null
            : uri.Scheme.Equals("mailto", StringComparison.OrdinalIgnoreCase) &&
              !string.IsNullOrWhiteSpace(trimmed["mailto:".Length..])
                ? uri.AbsoluteUri
                : null;
    }

    /// <summary>
    /// Two passes. The first drops null, empty and untargetable spans and clamps them to the text.
    /// The second walks the spans in order, so each span is compared only with the last one kept.
    /// Example: [0,10)→a and [5,15)→a merge to [0,15); with different targets the second is cut to
    /// [10,15); a span inside its predecessor is dropped.
    /// </summary>
    public static IReadOnlyList<TextHyperlinkSpan> NormalizeSpans(
        string? text,
        IEnumerable<TextHyperlinkSpan>? links)
    {
        text ??= string.Empty;
        if (links is null)
            return [];

        List<TextHyperlinkSpan> valid = [];
        foreach (var link in links)
        {
            if (link is null || link.Length <= 0)
                continue;
            var normalizedTarget = NormalizeTarget(link.Target);
            if (normalizedTarget is null)
                continue;
            var start = Math.Clamp(link.Start, 0, text.Length);
            // Start + Length is summed as long so large values clamp instead of overflowing.
            var end = (int)Math.Clamp((long)link.Start + link.Length, 0, text.Length);
            if (end <= start)
                continue;
            TextHyperlinkSpan normalizedLink = new()
            {
                Start = start,
                Length = end - start,
                Target = normalizedTarget
            };
            // The span is a new instance, so trust must be copied onto it.
            CopyLocalLaunchTrust(link, normalizedLink);
            valid.Add(normalizedLink);
        }

        // At equal starts the longest span comes first and wins, and shorter ones are trimmed away
        // behind it.
        valid.Sort((left, right) =>
        {
            var compare = left.Start.CompareTo(right.Start);
            return compare != 0 ? compare : right.Length.CompareTo(left.Length);
        });

        List<TextHyperlinkSpan> normalized = new(valid.Count);
        foreach (var link in valid)
        {
            var start = link.Start;
            var end = link.End;
            if (normalized.Count > 0)
            {
                var previous = normalized[^1];
                if (start < previous.End)
                    start = previous.End;
                // Touching or overlapping spans with the same target fuse. The absorbed span's
                // trust still moves onto the survivor, even when it adds no length.
                if (start == previous.End && string.Equals(
                    previous.Target,
                    link.Target,
                    StringComparison.Ordinal))
                {
                    CopyLocalLaunchTrust(link, previous);
                    if (end <= previous.End)
                        continue;
                    TextHyperlinkSpan merged = previous with
                    {
                        Length = end - previous.Start
                    };
                    CopyLocalLaunchTrust(previous, merged);
                    CopyLocalLaunchTrust(link, merged);
                    normalized[^1] = merged;
                    continue;
                }
            }
            if (end <= start)
                continue;
            TextHyperlinkSpan trimmed = link with { Start = start, Length = end - start };
            CopyLocalLaunchTrust(link, trimmed);
            normalized.Add(trimmed);
        }

        return normalized.Count == 0
            ? []
            : new ReadOnlyCollection<TextHyperlinkSpan>(normalized);
    }

    /// <summary>
    /// Existing links take precedence: a candidate is skipped if it overlaps any span already
    /// present, including ones detected earlier in this loop.
    /// </summary>
    public static IReadOnlyList<TextHyperlinkSpan> DetectUrls(
        string? text,
        IEnumerable<TextHyperlinkSpan>? existingLinks = null)
    {
        text ??= string.Empty;
        List<TextHyperlinkSpan> spans = NormalizeSpans(text, existingLinks).ToList();

        foreach (Match match in LinkCandidateRegex.Matches(text))
        {
            var candidate = match.Value.TrimEnd(TrailingUrlPunctuation);
            if (candidate.Length == 0)
                continue;
            var start = match.Index;
            var end = start + candidate.Length;
            // Half-open overlap test, so a candidate that starts exactly at a link's end is still
            // accepted.
            if (spans.Any(link => link.Start < end && link.End > start))
                continue;
            var normalizedTarget = NormalizeTarget(candidate);
            if (normalizedTarget is null)
                continue;
            spans.Add(new TextHyperlinkSpan
            {
                Start = start,
                Length = candidate.Length,
                Target = normalizedTarget
            });
        }

        return NormalizeSpans(text, spans);
    }

    public static IReadOnlyList<TextHyperlinkSpan> ApplyLink(
        string? text,
        IEnumerable<TextHyperlinkSpan>? links,
        int start,
        int length,
        string? target,
        out string resultingText,
        out int appliedStart,
        out int appliedLength)
    {
        text ??= string.Empty;
        resultingText = text;
        appliedStart = Math.Clamp(start, 0, text.Length);
        appliedLength = Math.Clamp(length, 0, text.Length - appliedStart);

        var normalizedTarget = NormalizeTarget(target);
        var normalized = NormalizeSpans(text, links);
        if (normalizedTarget is null)
        {
            appliedLength = 0;
            return normalized;
        }

        if (appliedLength == 0)
        {
            var caretStart = appliedStart;
            // The end is inclusive, so a caret just after a link still selects it.
            var existing = normalized.FirstOrDefault(link =>
                caretStart >= link.Start && caretStart <= link.End);
            if (existing is not null)
            {
                appliedStart = existing.Start;
                appliedLength = existing.Length;
            }
            else if (TryFindCandidateAt(text, appliedStart, out var candidateStart, out var candidateLength))
            {
                appliedStart = candidateStart;
                appliedLength = candidateLength;
            }
            else
            {
                var displayText = GetDisplayText(target, normalizedTarget);
                resultingText = text.Insert(appliedStart, displayText);
                // Existing spans after the insertion point are shifted by the inserted length.
                normalized = AdjustForTextChange(text, resultingText, normalized);
                appliedLength = displayText.Length;
            }
        }

        // Older links under the applied range are cut away so the new span replaces them.
        var remaining = RemoveLinksInRange(
            resultingText,
            normalized,
            appliedStart,
            appliedLength).ToList();
        if (appliedLength > 0)
        {
            TextHyperlinkSpan replacement = new()
            {
                Start = appliedStart,
                Length = appliedLength,
                Target = normalizedTarget
            };
            // Trust is granted only here, when the explicitly applied target is a supported local
            // file that exists.
            if (ExternalLaunchPolicy.IsSupportedLocalFile(
                    normalizedTarget,
                    ExternalLaunchPurpose.TextHyperlink,
                    requireExistingFile: true))
            {
                TrustLocalLaunch(replacement);
            }

            remaining.Add(replacement);
        }

        return NormalizeSpans(resultingText, remaining);
    }

    /// <summary>
    /// A zero-length range removes every link whose closed range contains the position, including
    /// at either edge. Otherwise overlapped links keep only their parts outside the range. Example:
    /// [2,10) cut by [4,6) leaves [2,4) and [6,10), both keeping trust.
    /// </summary>
    public static IReadOnlyList<TextHyperlinkSpan> RemoveLinksInRange(
        string? text,
        IEnumerable<TextHyperlinkSpan>? links,
        int start,
        int length)
    {
        text ??= string.Empty;
        var normalized = NormalizeSpans(text, links);
        var rangeStart = Math.Clamp(start, 0, text.Length);
        var actualLength = Math.Clamp(length, 0, text.Length - rangeStart);
        var rangeEnd = rangeStart + actualLength;
        if (actualLength == 0)
        {
            return NormalizeSpans(
                text,
                normalized.Where(link => rangeStart < link.Start || rangeStart > link.End));
        }

        List<TextHyperlinkSpan> remaining = new();
        foreach (var link in normalized)
        {
            if (link.End <= rangeStart || link.Start >= rangeEnd)
            {
                remaining.Add(link);
                continue;
            }
            if (link.Start < rangeStart)
                remaining.Add(CarryLocalLaunchTrust(link, link with { Length = rangeStart - link.Start }));
            if (link.End > rangeEnd)
                remaining.Add(CarryLocalLaunchTrust(link, link with { Start = rangeEnd, Length = link.End - rangeEnd }));
        }
        return NormalizeSpans(text, remaining);
    }

    /// <summary>
    /// Finds a single changed region from the common prefix and suffix. The suffix is bounded so it
    /// cannot overlap the prefix. Example: "hello world"→"hello big world" gives prefix 6, suffix 5
    /// and delta 4. The region is a pure insertion at 6, so a link on "world" moves to [10,15) and
    /// a link on [0,11) grows to length 15.
    /// </summary>
    public static IReadOnlyList<TextHyperlinkSpan> AdjustForTextChange(
        string? oldText,
        string? newText,
        IEnumerable<TextHyperlinkSpan>? links)
    {
        oldText ??= string.Empty;
        newText ??= string.Empty;
        var normalized = NormalizeSpans(oldText, links);
        if (string.Equals(oldText, newText, StringComparison.Ordinal) || normalized.Count == 0)
            return NormalizeSpans(newText, normalized);

        var prefix = 0;
        var maxPrefix = Math.Min(oldText.Length, newText.Length);
        while (prefix < maxPrefix && oldText[prefix] == newText[prefix])
            prefix++;

        var suffix = 0;
        while (suffix < oldText.Length - prefix && suffix < newText.Length - prefix &&
               oldText[^(suffix + 1)] == newText[^(suffix + 1)])
        {
            suffix++;
        }

        var oldChangedEnd = oldText.Length - suffix;
        var newChangedEnd = newText.Length - suffix;
        var oldChangedLength = oldChangedEnd - prefix;
        var newChangedLength = newChangedEnd - prefix;
        var delta = newText.Length - oldText.Length;

        List<TextHyperlinkSpan> adjusted = new(normalized.Count);
        foreach (var link in normalized)
        {
            // Pure insertion: text typed right after a link stays outside it, text at a link's
            // start pushes the link along, and text inside a link extends it.
            if (oldChangedLength == 0)
            {
                if (link.End <= prefix)
                    adjusted.Add(link);
                else if (link.Start >= prefix)
                    adjusted.Add(CarryLocalLaunchTrust(link, link with { Start = link.Start + delta }));
                else
                    adjusted.Add(CarryLocalLaunchTrust(link, link with { Length = link.Length + newChangedLength }));
                continue;
            }

            if (link.End <= prefix)
            {
                adjusted.Add(link);
                continue;
            }
            if (link.Start >= oldChangedEnd)
            {
                adjusted.Add(CarryLocalLaunchTrust(link, link with { Start = link.Start + delta }));
                continue;
            }

            // Replacement or deletion: an overlapping link keeps its outer edges and absorbs the
            // new text. If a deletion covers a whole link, its start and end meet and the link is
            // dropped.
            var adjustedStart = link.Start < prefix ? link.Start : prefix;
            var adjustedEnd = link.End > oldChangedEnd
                ? link.End + delta
                : newChangedEnd;
            if (adjustedEnd > adjustedStart)
            {
                adjusted.Add(CarryLocalLaunchTrust(link, link with
                {
                    Start = adjustedStart,
                    Length = adjustedEnd - adjustedStart
                }));
            }
        }
        return NormalizeSpans(newText, adjusted);
    }

    /// <summary>
    /// A bare string target is never trusted for local launch.
    /// </summary>
    public static bool TryLaunch(string? target, out string message)
    {
        return ExternalLaunchPolicy.TryLaunch(
            target,
            ExternalLaunchPurpose.TextHyperlink,
            false,
            out message);
    }

    public static bool TryLaunch(TextHyperlinkSpan? hyperlink, out string message)
    {
        if (hyperlink is null)
        {
            message = "The link target is empty.";
            return false;
        }

        return ExternalLaunchPolicy.TryLaunch(
            hyperlink.Target,
            ExternalLaunchPurpose.TextHyperlink,
            TrustedLocalLinks.TryGetValue(hyperlink, out _),
            out message);
    }

    /// <summary>
    /// Same as the public overload, but the caller supplies the launcher delegate handed to
    /// ExternalLaunchPolicy.
    /// </summary>
    internal static bool TryLaunch(
        TextHyperlinkSpan? hyperlink,
        Func<string, bool> launcher,
        out string message)
    {
        if (hyperlink is null)
        {
            message = "The link target is empty.";
            return false;
        }

        var isTrusted = TrustedLocalLinks.TryGetValue(hyperlink, out _);
        return ExternalLaunchPolicy.TryLaunch(
            hyperlink.Target,
            ExternalLaunchPurpose.TextHyperlink,
            isTrusted,
            launcher,
            out message);
    }

    /// <summary>
    /// GetValue adds a marker only if none exists, so repeated calls are harmless.
    /// </summary>
    private static void TrustLocalLaunch(TextHyperlinkSpan hyperlink)
    {
        TrustedLocalLinks.GetValue(
            hyperlink,
            static _ => new ExplicitLocalLaunchTrust());
    }

    /// <summary>
    /// Only ever adds trust; it never removes it from the target.
    /// </summary>
    private static void CopyLocalLaunchTrust(
        TextHyperlinkSpan source,
        TextHyperlinkSpan target)
    {
        if (TrustedLocalLinks.TryGetValue(source, out _))
            TrustLocalLaunch(target);
    }

    private static TextHyperlinkSpan CarryLocalLaunchTrust(
        TextHyperlinkSpan source,
        TextHyperlinkSpan target)
    {
        CopyLocalLaunchTrust(source, target);
        return target;
    }

    /// <summary>
    /// Holds no data; the span's presence as a key is the whole signal.
    /// </summary>
    private sealed class ExplicitLocalLaunchTrust
    {
    }

    /// <summary>
    /// Returns the first candidate whose trimmed range contains the caret, ends inclusive. The
    /// candidate's text is not validated as a target, because ApplyLink uses the caller's target.
    /// </summary>
    private static bool TryFindCandidateAt(
        string text,
        int caret,
        out int start,
        out int length)
    {
        foreach (Match match in LinkCandidateRegex.Matches(text))
        {
            var candidate = match.Value.TrimEnd(TrailingUrlPunctuation);
            var end = match.Index + candidate.Length;
            if (candidate.Length > 0 && caret >= match.Index && caret <= end)
            {
                start = match.Index;
                length = candidate.Length;
                return true;
            }
        }
        start = caret;
        length = 0;
        return false;
    }

    /// <summary>
    /// Reached only after NormalizeTarget succeeded, so enteredTarget is non-null. A "mailto:"
    /// prefix is hidden, and an empty remainder falls back to the normalized target.
    /// </summary>
    private static string GetDisplayText(string? enteredTarget, string normalizedTarget)
    {
        var displayText = enteredTarget!.Trim();
        if (displayText.StartsWith("mailto:", StringComparison.OrdinalIgnoreCase))
            displayText = displayText["mailto:".Length..];
        return string.IsNullOrWhiteSpace(displayText) ? normalizedTarget : displayText;
    }
}
