/*
 * Checks at startup that a fixed list of types exists in the application's assembly and that the
 * theme's required resource keys resolve, collecting whatever is missing into a report. Run looks
 * up each full type name by reflection, then checks the combined brush and token keys against the
 * running application's resources. Each found item is traced in the log; each missing one is
 * logged as a warning and added to the report. A null application yields an empty report and no
 * checks run.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Windows;

namespace InRef.Services;

public static class StartupDiagnostics
{
    /// <summary>
    /// The report is always returned, even when nothing is missing, so callers can inspect it
    /// without null checks.
    /// </summary>
    public static StartupDiagnosticReport Run(Application app)
    {
        var report = new StartupDiagnosticReport();
        // A null application skips both the type and the resource checks, so the empty report then
        // proves nothing about either.
        if (app is null)
        {
            return report;
        }

        // Names are exact, case-sensitive full names. A typo or a wrong namespace here produces a
        // missing-type warning even when the type exists.
        CheckType("InRef.Windows.CommandSearchWindow", typeof(App).Assembly, report);
        CheckType("InRef.Services.ClipboardUtil", typeof(App).Assembly, report);
        CheckType("InRef.UI.ContextMenus", typeof(App).Assembly, report);
        CheckType("InRef.UI.WorkspaceSurface", typeof(App).Assembly, report);
        CheckType("InRef.Workspace.WorkspaceRegistry", typeof(App).Assembly, report);
        CheckType("InRef.Workspace.WorkspaceCompositionService", typeof(App).Assembly, report);
        CheckType("InRef.Workspace.WorkspaceExtensionRegistry", typeof(App).Assembly, report);
        CheckType("InRef.Workspace.WorkspacePanelExtensionDescriptor", typeof(App).Assembly, report);
        CheckType("InRef.Workspace.WorkspaceCommandExtensionDescriptor", typeof(App).Assembly, report);
        CheckType("InRef.Workspace.IWorkspaceExtensionContributor", typeof(App).Assembly, report);
        CheckType("InRef.Workspace.WorkspaceRuntimeManager", typeof(App).Assembly, report);
        CheckType("InRef.Workspace.WorkspacePanelState", typeof(App).Assembly, report);
        CheckType("InRef.Workspace.WorkspaceDocumentState", typeof(App).Assembly, report);
        CheckType("InRef.Workspace.WorkspaceLayoutSnapshot", typeof(App).Assembly, report);
        CheckType("InRef.Workspace.WorkspaceLayoutService", typeof(App).Assembly, report);
        CheckType("InRef.Workspace.WorkspaceDockManager", typeof(App).Assembly, report);
        CheckType("InRef.Workspace.WorkspaceDockLayoutState", typeof(App).Assembly, report);
        CheckType("InRef.Workspace.WorkspaceDockNodeLayoutState", typeof(App).Assembly, report);
        CheckType("InRef.ViewModels.EditorWorkspaceState", typeof(App).Assembly, report);
        CheckType("InRef.ViewModels.EditorShellState", typeof(App).Assembly, report);
        CheckType("InRef.ViewModels.EditorDocumentState", typeof(App).Assembly, report);
        CheckType("InRef.ViewModels.EditorPerformanceState", typeof(App).Assembly, report);
        CheckType("InRef.ViewModels.EditorStartupState", typeof(App).Assembly, report);
        CheckType("InRef.Services.EditorLayoutCoordinator", typeof(App).Assembly, report);
        CheckType("InRef.Services.EditorThemeController", typeof(App).Assembly, report);
        // Every lookup uses the assembly that defines App. A type moved into another assembly
        // would be reported missing even if it still loads elsewhere.
        CheckType("InRef.Services.DispatcherDebouncer", typeof(App).Assembly, report);
        CheckType("InRef.ViewModels.BoardTabViewModel", typeof(App).Assembly, report);
        CheckType("InRef.ViewModels.WorkspaceCommandGroupViewModel", typeof(App).Assembly, report);
        CheckType("InRef.ViewModels.WorkspaceCommandActionViewModel", typeof(App).Assembly, report);
        CheckType("InRef.ViewModels.EditorMenuGroupViewModel", typeof(App).Assembly, report);
        CheckType("InRef.ViewModels.EditorMenuItemViewModel", typeof(App).Assembly, report);
        CheckType("InRef.ViewModels.EditorCommandCatalogEntry", typeof(App).Assembly, report);
        CheckType("InRef.Theming.EditorDesignTokens", typeof(App).Assembly, report);
        CheckType("InRef.Shell.EditorWindowChrome", typeof(App).Assembly, report);
        CheckType("InRef.Controls.WindowCaptionButtons", typeof(App).Assembly, report);
        CheckType("InRef.Controls.EditorButton", typeof(App).Assembly, report);
        CheckType("InRef.Controls.EditorTextBox", typeof(App).Assembly, report);
        CheckType("InRef.Controls.EditorComboBox", typeof(App).Assembly, report);
        CheckType("InRef.Controls.EditorDropDownButton", typeof(App).Assembly, report);
        CheckType("InRef.Controls.EditorPopupSurface", typeof(App).Assembly, report);
        CheckType("InRef.Controls.InspectorSection", typeof(App).Assembly, report);
        CheckType("InRef.Overlays.EditorOverlayCoordinator", typeof(App).Assembly, report);
        CheckType("InRef.Services.WorkspaceFocusNavigator", typeof(App).Assembly, report);
        CheckType("InRef.ViewModels.InspectorPanelState", typeof(App).Assembly, report);
        CheckType("InRef.ViewModels.InspectorSectionChipViewModel", typeof(App).Assembly, report);
        CheckType("InRef.Shell.WorkspaceFloatingWindowController", typeof(App).Assembly, report);
        CheckType("InRef.Workspace.WorkspaceFloatingWindowState", typeof(App).Assembly, report);
        CheckType("InRef.Windows.WorkspaceFloatingHostWindow", typeof(App).Assembly, report);
        // The login, auth, licensing, package audit and smoke runner types are checked the same
        // way. A missing one only adds a report entry and does not stop startup here.
        CheckType("InRef.Windows.LoginWindow", typeof(App).Assembly, report);
        CheckType("InRef.Models.Auth.AuthPreferences", typeof(App).Assembly, report);
        CheckType("InRef.Models.Auth.AuthSessionState", typeof(App).Assembly, report);
        CheckType("InRef.Models.Licensing.EntitlementSet", typeof(App).Assembly, report);
        CheckType("InRef.Services.Auth.AuthSessionCoordinator", typeof(App).Assembly, report);
        CheckType("InRef.Services.Auth.DevelopmentStubAuthService", typeof(App).Assembly, report);
        CheckType("InRef.Services.Auth.DevelopmentStubLicensingService", typeof(App).Assembly, report);
        CheckType("InRef.Services.Licensing.LicensingFeatureGateService", typeof(App).Assembly, report);
        CheckType("InRef.Services.Package.InRefPackageWriteAuditService", typeof(App).Assembly, report);
        CheckType("InRef.Services.RuntimeRegressionSmokeRunner", typeof(App).Assembly, report);

        // Brush and token keys are merged into one sequence. A key that appears in both lists is
        // checked only once, because CheckResourceKeys removes duplicates.
        CheckResourceKeys(
            app,
            ThemeManager.RequiredBrushKeys.Concat(ThemeManager.RequiredTokenKeys),
            report);

        return report;
    }

    /// <summary>
    /// Adds a name to the report only when the lookup completes and finds nothing. An exception
    /// during the lookup is logged as a warning but not reported, so the report lists only types
    /// confirmed absent.
    /// </summary>
    private static void CheckType(string fullName, Assembly assembly, StartupDiagnosticReport report)
    {
        try
        {
            // With throwOnError false, a missing name gives null rather than an exception, which
            // routes it to the warning path below.
            if (assembly.GetType(fullName, throwOnError: false, ignoreCase: false) is not null)
            {
                AppLog.Trace("Startup", "Type OK: " + fullName);
                return;
            }

            AppLog.Warn("Startup", "Missing type: " + fullName);
            report.AddMissingType(fullName);
        }
        catch (Exception ex)
        {
            AppLog.Warn("Startup", "Failed to inspect type: " + fullName, ex);
        }
    }

    /// <summary>
    /// Checks each distinct, non-blank key once. Failures are handled per key, so one failing
    /// lookup does not stop the rest.
    /// </summary>
    private static void CheckResourceKeys(Application app, System.Collections.Generic.IEnumerable<string> keys, StartupDiagnosticReport report)
    {
        // Blank keys are skipped, and duplicates collapse ignoring case. For example, "PanelBrush"
        // and "panelbrush" are checked once, under the first spelling seen.
        foreach (var key in keys.Where(static k => !string.IsNullOrWhiteSpace(k)).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            try
            {
                // TryFindResource returns null instead of throwing when a key is absent, and that
                // null is treated as missing.
                if (app.TryFindResource(key) is not null)
                {
                    AppLog.Trace("Startup", "Resource OK: " + key);
                    continue;
                }

                AppLog.Warn("Startup", "Missing resource: " + key);
                report.AddMissingResource(key);
            }
            catch (Exception ex)
            {
                // An exception is logged with the key but not added to the report, matching how
                // type inspection failures are handled.
                AppLog.Warn("Startup", "Failed to inspect resource: " + key, ex);
            }
        }
    }
}
