/*
 * Bundles the callbacks a console command may use as delegate properties, so commands can clear,
 * filter, pause, follow, close or run application commands without touching UI types.
 * ConsoleAppCommand describes one application command listed in the console.
 */
namespace InRef.Services;

using System;
using System.Collections.Generic;
/// <summary>UI-neutral console command execution context for language-specific commands.</summary>
public sealed class ConsoleCommandContext
{
    /// <summary>
    /// Every delegate defaults to a no-op or empty result, so an initializer that sets only some
    /// members still yields a usable context. GetStats returns an empty string, GetAppCommands an
    /// empty list and ExecuteAppCommand false until they are replaced.
    /// </summary>
    public Action Clear { get; init; } = static () => { };
    public Func<string> GetStats { get; init; } = static () => string.Empty;
    public Action<string> SetFilter { get; init; } = static _ => { };
    public Action<string> SetLevel { get; init; } = static _ => { };
    public Action<bool> SetPaused { get; init; } = static _ => { };
    public Action<bool> SetFollow { get; init; } = static _ => { };
    public Action Close { get; init; } = static () => { };
    public Func<IReadOnlyList<ConsoleAppCommand>> GetAppCommands { get; init; } =
        static () => Array.Empty<ConsoleAppCommand>();
    public Func<string, bool> ExecuteAppCommand { get; init; } = static _ => false;
}
/// <summary>Safe application command surfaced inside the developer console.</summary>
/// <param name="Id">Stable non-secret command identifier.</param>
public sealed record ConsoleAppCommand(
    string Id,
    string Title,
    string Description,
    bool IsEnabled = true);
