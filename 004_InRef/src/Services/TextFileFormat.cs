namespace InRef.Services;

/// <summary>Language ids shared by code detection and code blocks.</summary>
internal static class TextFileFormat
{
    /// <summary>The id of text with no code language; code blocks default to it.</summary>
    public const string PlainText = "plaintext";
}
