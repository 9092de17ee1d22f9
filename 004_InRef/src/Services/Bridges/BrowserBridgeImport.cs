/*
 * Records one browser-supplied image, plus the success flag and message returned from importing
 * it.
 */
namespace InRef.Services.Bridges;

/// <summary>One browser-supplied file.</summary>
internal sealed record BrowserBridgeImport(
    string BoardId,
    string FileName,
    string ContentType,
    string SourceUrl,
    byte[] Bytes);

internal sealed record BrowserBridgeImportResult(bool Succeeded, string Message);
