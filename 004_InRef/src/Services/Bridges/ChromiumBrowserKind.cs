/*
 * Two Chromium-based browsers; Chrome, as value zero, is the default.
 */
namespace InRef.Services.Bridges;

internal enum ChromiumBrowserKind
{
    Chrome,
    Brave
}
