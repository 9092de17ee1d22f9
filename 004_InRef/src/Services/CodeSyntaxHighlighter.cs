/*
 * Value records for a highlighted span of code and for a selectable code language.
 */
namespace InRef.Services;

internal readonly record struct CodeSyntaxSpan(int Start, int Length, CodeSyntaxTokenKind Kind);

internal readonly record struct CodeLanguageOption(string Id, string DisplayName);
