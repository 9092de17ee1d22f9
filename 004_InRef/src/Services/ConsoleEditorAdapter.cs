/*
 * Connects a console view to the editor's command catalog, so the console lists catalog commands
 * and runs them by action id through the supplied shortcut and workspace delegates. The catalog is
 * fetched again on every list or run request, so the console always reflects the current entries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using InRef.Systems.Shell.Presentation;
using InRef.ViewModels;

namespace InRef.Services;

/// <summary>
/// Bridges the shared consumer console into the ordinary editor command catalog and shortcut owners.
/// </summary>
internal static class ConsoleEditorAdapter
{
    internal static void Attach(
        ConsoleView console,
        Func<IReadOnlyList<EditorCommandCatalogEntry>> getCatalog,
        Action close,
        Func<string, bool> executeShortcut,
        Func<string, bool> executeWorkspaceAction)
    {
        console.CloseRequested += (_, _) => close();
        // Entries are grouped by action id ignoring case, and only the first catalog entry for
        // each id is kept.
        console.GetAppCommands = () => getCatalog()
            .Where(entry => IsConsoleEditorCommand(entry.ActionId))
            .GroupBy(entry => entry.ActionId, StringComparer.OrdinalIgnoreCase)
            .Select(group => group.First())
            .Select(entry => new ConsoleAppCommand(
                entry.ActionId,
                entry.Title,
                entry.Description,
                entry.CanRun))
            .ToArray();
        console.ExecuteAppCommand = actionId =>
        {
            var entry = getCatalog().FirstOrDefault(candidate => string.Equals(candidate.ActionId, actionId, StringComparison.OrdinalIgnoreCase));
            // A missing entry, an entry that cannot run, or an excluded id returns false without
            // calling either delegate.
            if (entry?.CanRun != true || !IsConsoleEditorCommand(actionId))
            {
                return false;
            }

            // The workspace action runs only when the shortcut delegate returns false.
            return executeShortcut(actionId) || executeWorkspaceAction(actionId);
        };
    }

    private static bool IsConsoleEditorCommand(string actionId)
    {
        return !string.IsNullOrWhiteSpace(actionId)
            && !actionId.Equals("file.openrecent", StringComparison.OrdinalIgnoreCase)
            && !actionId.Equals("workspace.commandSearch", StringComparison.OrdinalIgnoreCase)
            && !actionId.Equals("app.command_search", StringComparison.OrdinalIgnoreCase);
    }
}
