/*
 * Presentation modes for workspace items, a bit-flag set of item capabilities, and fixed surface
 * ids in dotted area.name form.
 */
using System;

namespace InRef.Workspace;

public enum WorkspacePresentationMode
{
    Hidden,
    Docked,
    TabbedDocument,
    Floating
}

[Flags]
public enum WorkspaceItemCapabilities
{
    /// <summary>
    /// Each capability has its own bit, from 1 through 64, so capabilities combine with |. For
    /// example, Dockable | Closable is 1 + 4 = 5, and HasFlag tests a single bit.
    /// </summary>
    None = 0,
    Dockable = 1 << 0,
    Floatable = 1 << 1,
    Closable = 1 << 2,
    Persistent = 1 << 3,
    Singleton = 1 << 4,
    Primary = 1 << 5,
    Tooling = 1 << 6
}

/// <summary>
/// Const surface ids; the Vault appears as a panel and as left and right dock ids.
/// </summary>
public static class WorkspaceKnownSurfaceIds
{
    public const string ShellRoot = "Shell.Root";
    public const string CommandBar = "Shell.CommandBar";
    public const string DocumentTabs = "Shell.DocumentTabs";
    public const string StatusBar = "Shell.StatusBar";
    public const string ContextBar = "Shell.ContextBar";
    public const string BoardDocument = "Document.Board";
    public const string SidebarHost = "Panel.Sidebar";
    public const string Console = "Panel.Console";
    public const string Outliner = "Panel.Outliner";
    public const string Vault = "Panel.Vault";
    public const string VaultDockLeft = "Shell.Vault.Left";
    public const string VaultDockRight = "Shell.Vault.Right";
    public const string Details = "Panel.Details";
}
