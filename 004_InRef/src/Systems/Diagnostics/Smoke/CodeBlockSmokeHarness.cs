/*
 * Checks the three input routes of CodeBlockClipboardParser and the board insertion of a code
 * block. Plain text, HTML made by CreateCodeHtml, and a DataObject with text plus editor metadata
 * are each parsed. Every expected language goes through CodeSyntaxHighlighter.NormalizeLanguage,
 * so the checks do not depend on the normalised spelling. A fresh MainViewModel is captured before
 * and after AddCodeBlockAtWorld, and the pixel difference shows the block was drawn.
 */
using System.Windows;
using InRef.Services;
using InRef.ViewModels;

namespace InRef.Systems.Diagnostics.Smoke;

/// <summary>
/// Checks code blocks from clipboard to board: a Markdown fence, the app's own HTML and an
/// editor's language metadata each give the code and its language, prose is not taken for code,
/// and a pasted block lands on the board as a rendered code item.
/// </summary>
public static class CodeBlockSmokeHarness
{
    public const string CommandLineSwitch = "--code-block-smoke";

    public static bool TryRunFromArgs(string[] args, out int exitCode)
        => DiagnosticSmokeRun.TryRun(args, CommandLineSwitch, Run, out exitCode);

    private static object Run(string outputDirectory)
    {
        const string code = "public static int Add(int a, int b)\n{\n    return a + b;\n}";
        // Normalised once and reused for the HTML round trip and the board item.
        string csharp = CodeSyntaxHighlighter.NormalizeLanguage("csharp");

        Require(CodeBlockClipboardParser.TryParsePlainText("```python\nprint('hi')\n```", out var fenced)
                && fenced.LanguageWasExplicit && fenced.Language == CodeSyntaxHighlighter.NormalizeLanguage("python")
                && fenced.Code.Trim() == "print('hi')",
            "A Markdown fence did not give its code and language.");
        // The round trip converts CRLF to LF and trims before comparing, so only the line-ending
        // form and surrounding whitespace may change.
        Require(CodeBlockClipboardParser.TryParseHtml(CodeBlockClipboardParser.CreateCodeHtml(code, "csharp"), out var html)
                && html.Language == csharp && html.Code.Replace("\r\n", "\n").Trim() == code,
            "The app's own code HTML did not read back as the same code block.");

        var editorCopy = new DataObject();
        editorCopy.SetData(DataFormats.UnicodeText, "const answer = 42;");
        // The metadata format sits beside the text, and TryParseExplicit must report the language
        // as explicit from it.
        editorCopy.SetData(CodeBlockClipboardParser.VsCodeEditorDataFormat, CodeBlockClipboardParser.CreateEditorMetadata("javascript"));
        Require(CodeBlockClipboardParser.TryParseExplicit(editorCopy, out var metadata)
                && metadata.LanguageWasExplicit && metadata.Language == CodeSyntaxHighlighter.NormalizeLanguage("javascript"),
            "An editor's language metadata was not used.");
        // A sentence with no fence or code shape must not parse as code.
        Require(!CodeBlockClipboardParser.TryParsePlainText("Thanks for the review, see you on Monday.", out _),
            "Plain prose was taken for code.");

        using var viewModel = new MainViewModel(suppressStartupRecovery: true);
        // The empty board is the baseline. Both captures use CaptureBoard's default 1280×720, so
        // CountChangedPixels gets arrays of equal length.
        byte[] empty = DiagnosticSmokeRun.CaptureBoard(viewModel, Path.Combine(outputDirectory, "code-block-empty.png"));
        ImageItemViewModel? block = viewModel.AddCodeBlockAtWorld(new Point(0, 0), code, "csharp");
        Require(block is { IsCodeBlock: true } && block.CodeLanguage == csharp && block.TextContent == code && block.IsSelected,
            "The pasted code block was not added as a selected code item.");
        byte[] rendered = DiagnosticSmokeRun.CaptureBoard(viewModel, Path.Combine(outputDirectory, "code-block.png"));
        int changed = DiagnosticSmokeRun.CountChangedPixels(empty, rendered);
        // A pixel counts as changed when any channel differs by more than 2. More than 500 such
        // pixels are required.
        Require(changed > 500, $"The code block barely reached the rendered board ({changed} pixels changed).");
        // block is non-null here, because the Require above threw otherwise.
        return new { language = block!.CodeLanguage, changedPixels = changed };
    }

    private static void Require(bool condition, string message) => DiagnosticSmokeRun.Require(condition, message);
}
