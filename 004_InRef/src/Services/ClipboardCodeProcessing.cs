/*
 * Pulls a code block and its language out of a WPF clipboard data object, and builds the HTML and
 * editor-metadata payloads used to put code back on the clipboard. TryParseInferred first runs
 * TryParseExplicit, which tries three sources in order: an editor metadata format paired with
 * plain text, then a pre or code element in the HTML format, then a Markdown fence in the plain
 * text. Only if all three fail does it fall back to scoring the plain text with TryDetectLanguage.
 * Detection checks fixed markers first, then sums keyword weights per language and adds a
 * punctuation bonus. The class keeps no mutable state; its compiled regexes are static and share
 * one match timeout.
 */
using System.Collections.Concurrent;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows;

namespace InRef.Services;

/// <summary>
/// Result of a parse. LanguageWasExplicit is true when the language came from editor metadata, an
/// HTML attribute or a fence info string, and false when it was detected. Source names the path
/// that produced the block and is empty only in Empty().
/// </summary>
internal sealed record CodeBlockClipboardData(
    string Code,
    string Language,
    bool LanguageWasExplicit,
    string Source);

internal static class CodeBlockClipboardParser
{
    /// <summary>
    /// Clipboard format names that TryReadMetadataLanguage matches case-insensitively against the
    /// data object's format list.
    /// </summary>
    internal const string VsCodeEditorDataFormat = "vscode-editor-data";
    internal const string CodeCopyMetadataFormat = "application/vnd.code.copyMetadata";

    /// <summary>
    /// Returns true with a filled block from the first source that succeeds; any exception thrown
    /// along the way turns into false with an empty block.
    /// </summary>
    internal static bool TryParseExplicit(
        IDataObject? data,
        out CodeBlockClipboardData block)
    {
        block = Empty();
        if (data is null)
            return false;

        try
        {
            var code = ReadPlainText(data);
            // The metadata path needs non-blank plain text as well, because the metadata carries
            // only the language and never the code.
            if (!string.IsNullOrWhiteSpace(code) &&
                TryReadMetadataLanguage(data, out var language))
            {
                // Metadata that names plain text, or that has no usable language property, is
                // handed to detection. LanguageWasExplicit still stays true, and the language
                // remains plain text if detection fails.
                var normalized = CodeSyntaxHighlighter.NormalizeLanguage(language);
                if (normalized == TextFileFormat.PlainText)
                    TryDetectLanguage(code, out normalized, out _);

                block = new CodeBlockClipboardData(
                    code, normalized, true, "editor metadata");
                return true;
            }

            // HTML is tried before the fence, so a clipboard that holds both takes its code and
            // language from the HTML.
            if (data.GetDataPresent(DataFormats.Html))
            {
                var raw = ClipboardNativePayloadService.ReadDataAsString(
                    data.GetData(DataFormats.Html),
                    4 * 1024 * 1024);
                if (TryParseHtml(raw, out block))
                    return true;
            }

            // A null or blank code string simply makes the fence parse return false.
            return TryParseFence(code, out block);
        }
        catch
        {
            block = Empty();
            return false;
        }
    }

    /// <summary>
    /// Unlike TryParseExplicit, this also accepts text whose language is only guessed, so it gives
    /// a result for more clipboard contents.
    /// </summary>
    internal static bool TryParseInferred(
        IDataObject? data,
        out CodeBlockClipboardData block)
    {
        if (data is null)
        {
            block = Empty();
            return false;
        }

        if (TryParseExplicit(data, out block))
            return true;

        return TryParsePlainText(ReadPlainText(data), out block);
    }

    /// <summary>
    /// The block keeps the caller's text exactly as given, line endings included; only the copy
    /// passed to detection has its newlines normalized.
    /// </summary>
    internal static bool TryParsePlainText(
        string? text,
        out CodeBlockClipboardData block)
    {
        block = Empty();
        if (TryParseFence(text, out block))
            return true;
        if (string.IsNullOrWhiteSpace(text))
            return false;

        if (!TryDetectLanguage(NormalizeNewlines(text), out var language, out var confidence) ||
            confidence < 5)
        {
            return false;
        }

        block = new CodeBlockClipboardData(text, language, false, "source detection");
        return true;
    }

    /// <summary>
    /// With a pre element, the first code element inside it supplies the body, and the attributes
    /// of both elements are joined so a language class on either one counts. Without a pre element,
    /// the first code element anywhere in the HTML is used. Only a regex timeout is caught here;
    /// any other exception reaches the caller.
    /// </summary>
    internal static bool TryParseHtml(string? html, out CodeBlockClipboardData block)
    {
        block = Empty();
        if (string.IsNullOrWhiteSpace(html))
            return false;

        try
        {
            var preMatch = PreRegex.Match(html);
            Match? codeMatch;
            string attributes;
            string body;
            if (preMatch.Success)
            {
                codeMatch = CodeRegex.Match(preMatch.Groups["body"].Value);
                attributes = preMatch.Groups["attrs"].Value + " " +
                    (codeMatch.Success ? codeMatch.Groups["attrs"].Value : string.Empty);
                body = codeMatch.Success
                    ? codeMatch.Groups["body"].Value
                    : preMatch.Groups["body"].Value;
            }
            else
            {
                codeMatch = CodeRegex.Match(html);
                if (!codeMatch.Success)
                    return false;
                attributes = codeMatch.Groups["attrs"].Value;
                body = codeMatch.Groups["body"].Value;
            }

            var text = ExtractHtmlText(body);
            if (string.IsNullOrWhiteSpace(text))
                return false;

            var explicitLanguage = TryExtractLanguage(attributes, out var language);
            if (!explicitLanguage)
                TryDetectLanguage(text, out language, out _);

            block = new CodeBlockClipboardData(
                text, language, explicitLanguage, "HTML code");
            return true;
        }
        catch (RegexMatchTimeoutException)
        {
            return false;
        }
    }

    /// <summary>
    /// Returns false with plain text and 0 unless the source has at least two lines and eight
    /// characters; a one-line "{\"a\":1}" is rejected at this step. Fixed markers return first at
    /// set confidences, in the order JSON, PHP, bash shebang, XML, then HTML, so text that parses
    /// as JSON counts as JSON even if it contains "&lt;?xml".
    /// </summary>
    internal static bool TryDetectLanguage(
        string? source,
        out string language,
        out int confidence)
    {
        language = TextFileFormat.PlainText;
        confidence = 0;
        if (string.IsNullOrWhiteSpace(source))
            return false;

        var normalized = NormalizeNewlines(source);
        var lines = normalized.Split('\n');
        if (lines.Length < 2 || normalized.Length < 8)
            return false;
        var trimmed = normalized.TrimStart();
        if ((trimmed.StartsWith('{') || trimmed.StartsWith('[')) &&
            LooksLikeJson(normalized))
        {
            return Result("json", 20, out language, out confidence);
        }
        if (Contains(normalized, "<?php"))
            return Result("php", 20, out language, out confidence);
        if (Contains(normalized, "#!/usr/bin/env bash") ||
            Contains(normalized, "#!/bin/bash"))
        {
            return Result("bash", 20, out language, out confidence);
        }
        if (Contains(normalized, "<?xml") || Contains(normalized, "xmlns="))
            return Result("xml", 18, out language, out confidence);
        // Text with a closing tag counts as HTML with confidence 14, ahead of all scoring; an
        // opening-only form such as "<vector>" or generics such as "List<int>" is left to scoring.
        if (Regex.IsMatch(
                normalized,
                @"</[a-zA-Z][^>]*>",
                RegexOptions.CultureInvariant,
                RegexTimeout))
        {
            return Result("html", 14, out language, out confidence);
        }

        // Each language scores the sum of the weights of the substrings it contains, and a
        // substring counts once however often it appears. For example, "def main():\n    print(1)"
        // gives python 5+3=8 and ruby 4, and no other language matches anything.
        var scores = new Dictionary<string, int>(StringComparer.Ordinal)
        {
            ["csharp"] = Score(normalized,
                ("using System", 4), ("namespace ", 3), ("Console.", 4),
                ("public class", 3), ("public static", 2), ("=>", 1)),
            ["cpp"] = Score(normalized,
                ("#include", 7), ("std::", 5), ("cout <<", 4),
                ("int main(", 4), ("nullptr", 2)),
            ["typescript"] = Score(normalized,
                ("interface ", 5), ("type ", 2), (": string", 4), (": number", 4),
                (" as const", 2), ("implements ", 3)),
            ["javascript"] = Score(normalized,
                ("const ", 2), ("let ", 2), ("function ", 3), ("console.", 4),
                ("=>", 3), ("export ", 2), ("import ", 2)),
            ["python"] = Score(normalized,
                ("def ", 5), ("import ", 3), ("from ", 2), ("print(", 3),
                ("elif ", 3), ("__name__", 5), ("self.", 3)),
            ["powershell"] = Score(normalized,
                ("param(", 5), ("Write-", 4), ("Get-", 3), ("Set-", 3),
                ("$_", 3), ("$env:", 4), ("-LiteralPath", 3)),
            ["sql"] = ScoreInsensitive(normalized,
                ("select ", 4), (" from ", 4), ("insert into", 5),
                ("create table", 5), ("where ", 2), ("join ", 2), ("group by", 3)),
            ["gdscript"] = Score(normalized,
                ("extends Node", 7), ("func ", 5), ("@export", 5), ("signal ", 3),
                ("preload(", 3)),
            ["rust"] = Score(normalized,
                ("fn main(", 7), ("let mut ", 4), ("println!", 4), ("impl ", 3),
                ("use std::", 5), ("->", 2)),
            ["go"] = Score(normalized,
                ("package main", 7), ("func main(", 6), ("fmt.", 4), (":=", 4),
                ("import (", 3)),
            ["java"] = Score(normalized,
                ("public static void main", 8), ("System.out.", 5), ("package ", 3),
                ("implements ", 2), ("new ", 1)),
            ["kotlin"] = Score(normalized,
                ("fun main(", 7), ("data class", 4), ("val ", 3), ("println(", 3),
                ("when (", 2)),
            ["swift"] = Score(normalized,
                ("import Swift", 7), ("func ", 4), ("guard let", 4), ("var ", 2),
                ("let ", 2)),
            ["ruby"] = Score(normalized,
                ("require ", 4), ("def ", 4), ("puts ", 4), ("elsif ", 3),
                (" end", 2)),
            ["bash"] = Score(normalized,
                ("#!/", 5), (" then", 3), (" fi", 3), ("$((", 3), ("echo ", 2),
                ("done", 2)),
            ["css"] = Score(normalized,
                ("@media", 5), ("display:", 3), ("color:", 2), ("margin:", 2),
                ("padding:", 2), ("font-", 2)),
            ["yaml"] = ScoreYaml(lines),
            ["markdown"] = ScoreMarkdown(lines)
        };

        // The punctuation bonus comes in steps of 2 and tops out at 10. It is added to the winning
        // language's score. In the example above, the indented second line adds 2, so python is
        // returned with confidence 10.
        var punctuationScore = 0;
        if (normalized.Contains(';')) punctuationScore += 2;
        if (normalized.Contains('{') && normalized.Contains('}'))
            punctuationScore += 2;
        if (normalized.Contains("\n    ", StringComparison.Ordinal) ||
            normalized.Contains('\t'))
        {
            punctuationScore += 2;
        }
        if (normalized.Contains("==", StringComparison.Ordinal) ||
            normalized.Contains("=>", StringComparison.Ordinal) ||
            normalized.Contains("::", StringComparison.Ordinal))
        {
            punctuationScore += 2;
        }
        if (lines.Count(line => line.TrimEnd().EndsWith(';')) >= 2)
            punctuationScore += 2;

        // OrderByDescending is a stable sort, so among languages with equal scores the one
        // enumerated first wins.
        var best = scores.OrderByDescending(pair => pair.Value).First();
        if (best.Value >= 5)
            return Result(best.Key, best.Value + punctuationScore,
                out language, out confidence);
        // If no language reaches 5, strongly code-like punctuation still gives plain text. For
        // example, "x = 1;\ny = 2;" earns only 4 and returns false, while adding braces would
        // raise it to 6 and return plain text with confidence 6. When Result is not reached, the
        // outs keep their initial plain text and 0.
        return punctuationScore >= 5 &&
            Result(TextFileFormat.PlainText, punctuationScore,
                out language, out confidence);
    }

    /// <summary>
    /// Writes the code as a pre and code element and colours each highlighter span with an inline
    /// span element. The text is HTML-encoded both between the spans and inside them.
    /// </summary>
    internal static string CreateCodeHtml(string? code, string? language)
    {
        var normalized = NormalizeNewlines(code ?? string.Empty);
        var normalizedLanguage =
            CodeSyntaxHighlighter.NormalizeLanguage(language);
        var spans = CodeSyntaxHighlighter.Highlight(
            normalized, normalizedLanguage);
        // The capacity is only a presize estimate covering the text, the markup per span and the
        // fixed wrapper.
        var builder = new StringBuilder(
            normalized.Length + spans.Count * 48 + 256);
        builder.Append(
            "<pre style=\"margin:0;padding:12px 14px;background:#0f1720;" +
            "color:#d4d4d4;border-radius:8px;\"><code class=\"language-")
            .Append(WebUtility.HtmlEncode(normalizedLanguage))
            .Append("\" data-language=\"")
            .Append(WebUtility.HtmlEncode(normalizedLanguage))
            .Append("\" style=\"font-family:'Cascadia Mono',Consolas,monospace;" +
                "white-space:pre;\">");

        var cursor = 0;
        foreach (var span in spans)
        {
            // Spans are expected in ascending order. A span that starts before the end of the
            // previous one, or that runs past the text, is skipped, and its characters are then
            // written uncoloured.
            if (span.Start < cursor ||
                span.Start + span.Length > normalized.Length)
            {
                continue;
            }

            builder.Append(WebUtility.HtmlEncode(
                normalized[cursor..span.Start]));
            builder.Append("<span style=\"color:")
                .Append(ColorFor(span.Kind))
                .Append(";\">")
                .Append(WebUtility.HtmlEncode(
                    normalized.Substring(span.Start, span.Length)))
                .Append("</span>");
            cursor = span.Start + span.Length;
        }
        builder.Append(WebUtility.HtmlEncode(normalized[cursor..]))
            .Append("</code></pre>");
        return ClipboardTableParser.CreateClipboardHtml(builder.ToString());
    }

    /// <summary>
    /// For example, python gives
    /// {"version":1,"isFromEditor":false,"mode":"python","languageId":"python"}. Both language
    /// fields hold the same value, and TryReadMetadataLanguage reads languageId first.
    /// </summary>
    internal static string CreateEditorMetadata(string? language)
    {
        var normalized = CodeSyntaxHighlighter.NormalizeLanguage(language);
        return JsonSerializer.Serialize(new
        {
            version = 1,
            isFromEditor = false,
            mode = normalized,
            languageId = normalized
        });
    }

    /// <summary>
    /// Unicode text is preferred over ANSI text, and the result is null when neither format is
    /// present.
    /// </summary>
    private static string? ReadPlainText(IDataObject data)
    {
        if (data.GetDataPresent(DataFormats.UnicodeText))
        {
            return ClipboardNativePayloadService.ReadDataAsString(
                data.GetData(DataFormats.UnicodeText),
                1024 * 1024);
        }
        if (data.GetDataPresent(DataFormats.Text))
        {
            return ClipboardNativePayloadService.ReadDataAsString(
                data.GetData(DataFormats.Text),
                1024 * 1024);
        }
        return null;
    }

    private static bool TryReadMetadataLanguage(
        IDataObject data,
        out string language)
    {
        language = string.Empty;
        string[] formats;
        try
        {
            // Passing false lists only the formats that are actually stored and leaves out those
            // WPF could convert to, so a metadata format must be present on its own.
            formats = data.GetFormats(false);
        }
        catch
        {
            return false;
        }
        // The first matching format in the data object's own listing order is used.
        var format = formats.FirstOrDefault(value =>
            string.Equals(value, VsCodeEditorDataFormat, StringComparison.OrdinalIgnoreCase) ||
            string.Equals(value, CodeCopyMetadataFormat, StringComparison.OrdinalIgnoreCase));
        if (format is null)
            return false;
        var raw = ClipboardNativePayloadService.ReadDataAsString(
            data.GetData(format), 16 * 1024);
        if (string.IsNullOrWhiteSpace(raw))
            return false;
        try
        {
            using var document = JsonDocument.Parse(raw);
            foreach (var name in new[] { "languageId", "mode", "language" })
            {
                // Properties are checked in the order languageId, mode, language. A property that
                // is not a string or is blank is skipped.
                if (document.RootElement.TryGetProperty(name, out var value) &&
                    value.ValueKind == JsonValueKind.String &&
                    !string.IsNullOrWhiteSpace(value.GetString()))
                {
                    language = value.GetString()!;
                    return true;
                }
            }
            // Valid JSON with no usable language still counts as metadata, so the explicit path
            // succeeds with plain text. Invalid JSON, or a root that is not an object, throws and
            // returns false.
            language = TextFileFormat.PlainText;
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// The whole trimmed text must be a single fence: an opening line, a body and a closing line,
    /// which needs at least two line breaks. For example, "```python title=x\nprint(1)\n```" gives
    /// code "print(1)" with explicit language python.
    /// </summary>
    private static bool TryParseFence(
        string? source,
        out CodeBlockClipboardData block)
    {
        block = Empty();
        if (string.IsNullOrWhiteSpace(source))
            return false;
        var normalized = NormalizeNewlines(source).Trim();
        var firstBreak = normalized.IndexOf('\n');
        var lastBreak = normalized.LastIndexOf('\n');
        if (firstBreak <= 0 || lastBreak <= firstBreak)
            return false;
        var opening = normalized[..firstBreak].Trim();
        var closing = normalized[(lastBreak + 1)..].Trim();
        var marker = opening[0];
        if (marker != '`' && marker != '~')
            return false;
        var length = 0;
        while (length < opening.Length && opening[length] == marker)
            length++;
        // The opening needs a run of at least three backticks or tildes. The closing line must
        // consist only of that same character and be at least as long, so "````" closed by "```",
        // or "~~~" closed by "```", is rejected.
        if (length < 3 || closing.Length < length || closing.Any(ch => ch != marker))
            return false;
        // The info string is cut at the first space, tab, brace or comma, so attributes after the
        // language name are ignored.
        var info = opening[length..].Trim()
            .Split(new[] { ' ', '\t', '{', ',' },
                StringSplitOptions.RemoveEmptyEntries)
            .FirstOrDefault();
        var language = CodeSyntaxHighlighter.NormalizeLanguage(info);
        var code = normalized[(firstBreak + 1)..lastBreak];
        if (string.IsNullOrWhiteSpace(code))
            return false;
        block = new CodeBlockClipboardData(
            code, language, !string.IsNullOrWhiteSpace(info), "Markdown fence");
        return true;
    }

    /// <summary>
    /// Each attribute value is split into tokens, and anything up to and including "source-" is
    /// removed, so "highlight source-python" yields python. A token is accepted if it normalizes to
    /// a real language, or if it contains "text", which lets plain text be stated explicitly.
    /// </summary>
    private static bool TryExtractLanguage(string? attributes, out string language)
    {
        language = TextFileFormat.PlainText;
        foreach (Match match in LanguageAttributeRegex.Matches(attributes ?? string.Empty))
        {
            var parts = match.Groups["value"].Value
                .Split(new[] { ' ', '\t', ';' },
                    StringSplitOptions.RemoveEmptyEntries);
            foreach (var part in parts)
            {
                var value = part;
                var index = value.IndexOf("source-", StringComparison.OrdinalIgnoreCase);
                if (index >= 0)
                    value = value[(index + 7)..];
                var normalized = CodeSyntaxHighlighter.NormalizeLanguage(value);
                if (normalized != TextFileFormat.PlainText ||
                    value.Contains("text", StringComparison.OrdinalIgnoreCase))
                {
                    language = normalized;
                    return true;
                }
            }
        }
        return false;
    }

    private static string ExtractHtmlText(string body)
    {
        // Line-ending tags become newlines before all other tags are stripped; entities are
        // decoded only afterwards so escaped "&lt;" in code is not removed as a tag.
        var value = BreakRegex.Replace(body, "\n");
        value = TagRegex.Replace(value, string.Empty);
        value = WebUtility.HtmlDecode(value).Replace('\u00A0', ' ');
        value = NormalizeNewlines(value);
        // Only one leading and one trailing newline are removed, such as the one left by a closing
        // div or by a newline right after the opening pre tag; further blank lines are kept.
        if (value.StartsWith('\n')) value = value[1..];
        if (value.EndsWith('\n')) value = value[..^1];
        return value;
    }

    /// <summary>
    /// Parsing is lenient and allows trailing commas and comments. The text counts as JSON only
    /// when the root is an object or an array.
    /// </summary>
    private static bool LooksLikeJson(string text)
    {
        try
        {
            using var document = JsonDocument.Parse(text, new JsonDocumentOptions
            {
                AllowTrailingCommas = true,
                CommentHandling = JsonCommentHandling.Skip,
                MaxDepth = 128
            });
            var kind = document.RootElement.ValueKind;
            return kind == JsonValueKind.Object || kind == JsonValueKind.Array;
        }
        catch
        {
            return false;
        }
    }

    private static int Score(
        string text,
        params (string Value, int Weight)[] rules)
    {
        // The match is ordinal and case-sensitive; SQL uses ScoreInsensitive instead, because its
        // keywords are often written in either case.
        return rules.Sum(rule => Contains(text, rule.Value) ? rule.Weight : 0);
    }

    private static int ScoreInsensitive(
        string text,
        params (string Value, int Weight)[] rules)
    {
        return rules.Sum(rule =>
            text.Contains(rule.Value, StringComparison.OrdinalIgnoreCase)
                ? rule.Weight
                : 0);
    }

    /// <summary>
    /// Each line that looks like a key followed by a colon, with an optional list dash in front,
    /// adds 2, so five such lines reach the cap of 10.
    /// </summary>
    private static int ScoreYaml(IEnumerable<string> lines)
    {
        return Math.Min(10, lines.Count(line =>
            Regex.IsMatch(line,
                @"^\s*(?:-\s+)?[A-Za-z_][\w.-]*\s*:\s*",
                RegexOptions.CultureInvariant,
                RegexTimeout)) * 2);
    }

    /// <summary>
    /// Each heading, bullet or quote line adds 2, capped at 10 like the YAML score.
    /// </summary>
    private static int ScoreMarkdown(IEnumerable<string> lines)
    {
        return Math.Min(10, lines.Count(line =>
            Regex.IsMatch(line,
                @"^\s*(?:#{1,6}\s+|[-*+]\s+|>\s+)",
                RegexOptions.CultureInvariant,
                RegexTimeout)) * 2);
    }

    private static bool Contains(string text, string value)
    {
        return text.Contains(value, StringComparison.Ordinal);
    }

    /// <summary>
    /// Always returns true, so it can end a return expression, including the &amp;&amp; form in
    /// TryDetectLanguage.
    /// </summary>
    private static bool Result(
        string value,
        int score,
        out string language,
        out int confidence)
    {
        language = value;
        confidence = score;
        return true;
    }

    /// <summary>
    /// Keyword and Preprocessor share a colour, as do Property and Variable. Any other kind gets
    /// the same foreground colour as the pre element.
    /// </summary>
    private static string ColorFor(CodeSyntaxTokenKind kind) =>
        kind switch
        {
            CodeSyntaxTokenKind.Keyword => "#c586c0",
            CodeSyntaxTokenKind.Type => "#4ec9b0",
            CodeSyntaxTokenKind.String => "#ce9178",
            CodeSyntaxTokenKind.Number => "#b5cea8",
            CodeSyntaxTokenKind.Comment => "#6a9955",
            CodeSyntaxTokenKind.Function => "#dcdcaa",
            CodeSyntaxTokenKind.Property => "#9cdcfe",
            CodeSyntaxTokenKind.Variable => "#9cdcfe",
            CodeSyntaxTokenKind.Preprocessor => "#c586c0",
            _ => "#d4d4d4"
        };

    /// <summary>
    /// CRLF is replaced first so it becomes one newline rather than two; a lone CR is then
    /// converted.
    /// </summary>
    private static string NormalizeNewlines(string text)
    {
        return text
            .Replace("\r\n", "\n", StringComparison.Ordinal)
            .Replace('\r', '\n');
    }

    private static CodeBlockClipboardData Empty() =>
        new(string.Empty, TextFileFormat.PlainText, false, string.Empty);

    /// <summary>
    /// Every regex in this class uses this timeout, and a slow match raises
    /// RegexMatchTimeoutException instead of hanging.
    /// </summary>
    private static readonly TimeSpan RegexTimeout = TimeSpan.FromSeconds(2);
    /// <summary>
    /// Singleline lets the lazy body span newlines and end at the first closing pre tag.
    /// </summary>
    private static readonly Regex PreRegex = new(
        @"<pre\b(?<attrs>[^>]*)>(?<body>.*?)</pre\s*>",
        RegexOptions.IgnoreCase | RegexOptions.Singleline |
        RegexOptions.CultureInvariant, RegexTimeout);
    private static readonly Regex CodeRegex = new(
        @"<code\b(?<attrs>[^>]*)>(?<body>.*?)</code\s*>",
        RegexOptions.IgnoreCase | RegexOptions.Singleline |
        RegexOptions.CultureInvariant, RegexTimeout);
    /// <summary>
    /// These tags end a visible line, so ExtractHtmlText turns them into newlines before it strips
    /// the other tags.
    /// </summary>
    private static readonly Regex BreakRegex = new(
        @"<(?:br\s*/?|/p|/div|/li)\s*>",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, RegexTimeout);
    /// <summary>
    /// Removes every remaining tag, including the span elements that carry highlighting.
    /// </summary>
    private static readonly Regex TagRegex = new(
        @"<[^>]+>", RegexOptions.Singleline |
        RegexOptions.CultureInvariant, RegexTimeout);
    /// <summary>
    /// Accepts quoted or unquoted values. The word boundary keeps names such as "subclass" from
    /// matching as class.
    /// </summary>
    private static readonly Regex LanguageAttributeRegex = new(
        @"\b(?:class|data-language|data-lang|lang)\s*=\s*(?:[""'](?<value>[^""']+)[""']|(?<value>[^\s>]+))",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant,
        RegexTimeout);
}
