namespace InRef.Workspace;

/// <summary>
/// Startup never reopens the console: a layout saved with the console open is restored with the
/// console closed and its panel hidden, so startup errors stay in the log. The layout is changed
/// in place and returned; nothing else in it is touched.
/// </summary>
public static class WorkspaceStartupLayoutPolicy
{
    public const string ConsolePanelId = "Panel.Console";

    public static WorkspaceLayoutSnapshot PrepareForStartup(WorkspaceLayoutSnapshot layout)
    {
        ArgumentNullException.ThrowIfNull(layout);
        layout.Shell.ConsoleOpen = false;
        foreach (var panel in layout.Panels.Where(panel => panel.Id == ConsolePanelId))
        {
            panel.IsOpen = false;
            panel.IsVisible = false;
        }

        return layout;
    }
}
