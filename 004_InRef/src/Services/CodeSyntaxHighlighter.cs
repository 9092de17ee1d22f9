namespace InRef.Services;

internal enum CodeSyntaxTokenKind
{
    Plain,
    Comment,
    String,
    Keyword,
    TypeName,
    Number,
    Operator,
    Heading,
    Quote,
    List,
    Emphasis,
    DiffAdded,
    DiffRemoved,
    DiffHeader
}

/// <summary>
/// Start and Length are character offsets into the highlighted text.
/// </summary>
internal readonly record struct CodeSyntaxSpan(int Start, int Length, CodeSyntaxTokenKind Kind);

internal readonly record struct CodeLanguageOption(string Id, string DisplayName);
