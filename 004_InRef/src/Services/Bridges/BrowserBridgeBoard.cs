namespace InRef.Services.Bridges;

/// <summary>Board option advertised to the browser extension.</summary>
internal sealed record BrowserBridgeBoard(string Id, string Title, bool IsActive);
