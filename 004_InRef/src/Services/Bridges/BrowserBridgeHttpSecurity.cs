namespace InRef.Services.Bridges;

/// <summary>
/// The HTTP limits the browser bridge ships with, under the names the security checks read. The
/// values are BrowserBridgeServer's own, so the checks always pin what the server applies.
/// </summary>
internal static class BrowserBridgeHttpSecurity
{
    internal const int MaxConcurrentClients = BrowserBridgeServer.MaximumConcurrentClients;
    internal const int MaxHeaderBytes = BrowserBridgeServer.MaximumHeaderBytes;
    internal const int MaxImageBytes = BrowserBridgeServer.MaximumImageBytes;
    internal const int MaxTokenHeaderLength = BrowserBridgeServer.MaximumTokenHeaderChars;
    internal static readonly TimeSpan DefaultRequestTimeout = TimeSpan.FromMilliseconds(BrowserBridgeServer.DefaultRequestTimeoutMilliseconds);
}
