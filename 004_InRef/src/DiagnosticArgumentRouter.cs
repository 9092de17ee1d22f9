/*
 * Routes process arguments to diagnostic runners in three groups that App calls at different
 * startup stages: before the system host exists, after it is initialized, and after that with
 * shutdown still explicit, just before the login prompt. Each group asks its runners in a fixed
 * order, and the first one whose TryRunFromArgs (or, in one case, TryRunNoteLayoutFromArgs)
 * returns true ends the search and supplies the exit code. The class keeps no state; App decides
 * what to do with the result by calling ShutdownHeadless on a match or continuing startup
 * otherwise.
 */
namespace InRef;

/// <summary>
/// Maps hidden diagnostic arguments to their runner without changing process
/// lifetime behavior.
/// </summary>
internal static class DiagnosticArgumentRouter
{
    /// <summary>
    /// Called before the system host is created, so runners reached here run without it; a match
    /// here also skips the launcher handoff check that App performs next.
    /// </summary>
    internal static bool TryRunPreSystem(string[] args, out int exitCode)
    {
        // Order decides overlaps: if the arguments match more than one runner, only the earliest
        // in this list runs, and the exit code it wrote is returned unchanged.
        if (InRef.Systems.Diagnostics.Smoke.NavigationFrameBudgetRegressionChecks.TryRunFromArgs(args, out exitCode)) return true;
        if (InRef.Systems.Diagnostics.Smoke.EulaSignupRegressionChecks.TryRunFromArgs(args, out exitCode)) return true;
        if (InRef.Systems.Diagnostics.Smoke.ConsoleSmokeHarness.TryRunFromArgs(args, out exitCode)) return true;
        if (InRef.Services.Package.InRefPackageRegressionRunner.TryRunFromArgs(args, out exitCode)) return true;
        if (InRef.Services.Package.InRefPackedBoardProbeHarness.TryRunFromArgs(args, out exitCode)) return true;
        if (InRef.Systems.Diagnostics.Smoke.Model3DIngressRegressionChecks.TryRunFromArgs(args, out exitCode)) return true;
        if (Services.Model3DSmokeHarness.TryRunFromArgs(args, out exitCode)) return true;
        if (InRef.Systems.Diagnostics.Smoke.MaterialStoreSmokeHarness.TryRunFromArgs(args, out exitCode)) return true;
        if (InRef.Systems.Diagnostics.Smoke.ModelPrimitivePickerVisualSmokeHarness.TryRunFromArgs(args, out exitCode)) return true;
        if (InRef.Systems.Diagnostics.Smoke.AudioSmokeHarness.TryRunFromArgs(args, out exitCode)) return true;
        if (Services.OutlinerSearchRegressionChecks.TryRunFromArgs(args, out exitCode)) return true;
        if (Services.ViewBookmarkRegressionChecks.TryRunFromArgs(args, out exitCode)) return true;
        if (Services.BoardCameraRegressionChecks.TryRunFromArgs(args, out exitCode)) return true;
        if (InRef.Systems.Diagnostics.Smoke.EditorStatusBarRegressionChecks.TryRunFromArgs(args, out exitCode)) return true;
        if (InRef.Systems.Diagnostics.Smoke.EditorStatusBarVisualSmokeHarness.TryRunFromArgs(args, out exitCode)) return true;
        if (InRef.Systems.Diagnostics.Smoke.BoardTabLifecycleVisualSmokeHarness.TryRunFromArgs(args, out exitCode)) return true;
        if (InRef.Systems.Diagnostics.Smoke.TextFontSmokeHarness.TryRunFromArgs(args, out exitCode)) return true;
        if (InRef.Systems.Diagnostics.Smoke.TextWorkflowSmokeHarness.TryRunFromArgs(args, out exitCode)) return true;
        if (InRef.Systems.Diagnostics.Smoke.CodeBlockSmokeHarness.TryRunFromArgs(args, out exitCode)) return true;
        if (InRef.Systems.Diagnostics.Smoke.BoardItemPlacementSmokeHarness.TryRunFromArgs(args, out exitCode)) return true;
        if (InRef.Systems.Diagnostics.Smoke.InteractiveBooleanSmokeHarness.TryRunFromArgs(args, out exitCode)) return true;
        if (InRef.Systems.Diagnostics.Smoke.AssetLibraryVisualSmokeHarness.TryRunFromArgs(args, out exitCode)) return true;
        if (InRef.Systems.Diagnostics.Smoke.NetworkTestAssetStoreRegressionChecks.TryRunFromArgs(args, out exitCode)) return true;
        if (InRef.Systems.Diagnostics.Smoke.InRefWebAssetStoreRegressionChecks.TryRunFromArgs(args, out exitCode)) return true;
        if (InRef.Systems.Diagnostics.Smoke.IconPickerVisualSmokeHarness.TryRunFromArgs(args, out exitCode)) return true;
        // This runner is asked here through its note-layout entry point, while its general
        // TryRunFromArgs is tried in the post-system group, so the two checks happen at different
        // startup stages.
        if (InRef.Services.RuntimeRegressionSmokeRunner.TryRunNoteLayoutFromArgs(args, out exitCode)) return true;
        if (InRef.Systems.Diagnostics.Smoke.ExternalLaunchPolicyRegressionChecks.TryRunFromArgs(args, out exitCode)) return true;
        if (InRef.Systems.Diagnostics.Smoke.ReleaseSafetyRegressionChecks.TryRunFromArgs(args, out exitCode)) return true;
        if (InRef.Systems.Bridges.Diagnostics.BrowserBridgeSecuritySmokeHarness.TryRunFromArgs(args, out exitCode)) return true;
        if (InRef.Systems.Bridges.Diagnostics.BlenderBridgeSmokeHarness.TryRunFromArgs(args, out exitCode)) return true;
        if (InRef.Systems.Diagnostics.Smoke.ClipboardSecurityRegressionChecks.TryRunFromArgs(args, out exitCode)) return true;
        if (InRef.Systems.Diagnostics.Smoke.VideoPosterFetchRegressionChecks.TryRunFromArgs(args, out exitCode)) return true;
        // When no runner claims the arguments, the exit code is reset to 0 and false tells App to
        // continue; any value a runner left in exitCode while returning false is discarded.
        exitCode = 0;
        return false;
    }

    /// <summary>
    /// Called only after the launcher handoff declined and the system host has been created and
    /// initialized, so runners here run with that host in place; App ends the process headlessly
    /// with the returned code on a match.
    /// </summary>
    internal static bool TryRunPostSystem(string[] args, out int exitCode)
    {
        // As in the other groups the chain stops at the first true, so inserting a runner earlier
        // in the list can shadow a later one that accepts the same arguments.
        if (Services.ImageSaveLifetimeRegressionChecks.TryRunFromArgs(args, out exitCode)) return true;
        if (InRef.Systems.Diagnostics.Smoke.RobinFeedbackUiSmokeHarness.TryRunFromArgs(args, out exitCode)) return true;
        if (InRef.Systems.Diagnostics.Smoke.BrowserImageImportRegressionChecks.TryRunFromArgs(args, out exitCode)) return true;
        if (InRef.Systems.Diagnostics.Smoke.PinterestImageImportRegressionChecks.TryRunFromArgs(args, out exitCode)) return true;
        if (Services.PureRefImportSmokeHarness.TryRunFromArgs(args, out exitCode)) return true;
        if (Services.RuntimeRegressionSmokeRunner.TryRunFromArgs(args, out exitCode)) return true;
        if (InRef.Systems.Diagnostics.Smoke.CollaborationVisualSmokeHarness.TryRunFromArgs(args, out exitCode)) return true;
        if (InRef.Collaboration.Diagnostics.CollaborationDesktopSmokeHarness.TryRunFromArgs(args, out exitCode)) return true;
        if (InRef.Systems.Diagnostics.Smoke.VideoPlaybackSmokeHarness.TryRunFromArgs(args, out exitCode)) return true;
        if (InRef.Systems.Diagnostics.Smoke.OnlineVideoProviderSmokeHarness.TryRunFromArgs(args, out exitCode)) return true;
        if (InRef.Systems.Diagnostics.Smoke.YouTubeTitleSmokeHarness.TryRunFromArgs(args, out exitCode)) return true;
        if (InRef.Systems.Diagnostics.Smoke.PreferencesVisualSmokeHarness.TryRunFromArgs(args, out exitCode)) return true;
        if (InRef.Systems.Diagnostics.Smoke.EntryThemeVisualSmokeHarness.TryRunFromArgs(args, out exitCode)) return true;
        if (InRef.Systems.Diagnostics.Smoke.GridVisualSmokeHarness.TryRunFromArgs(args, out exitCode)) return true;
        if (InRef.Systems.Diagnostics.Smoke.SearchPaletteSmokeHarness.TryRunFromArgs(args, out exitCode)) return true;
        if (InRef.Systems.Diagnostics.Smoke.EditorMenuRegressionChecks.TryRunFromArgs(args, out exitCode)) return true;
        if (InRef.Systems.Diagnostics.Smoke.EditorMenuVisualSmokeHarness.TryRunFromArgs(args, out exitCode)) return true;
        if (InRef.Systems.Diagnostics.Smoke.BoardSaveWindowSmokeHarness.TryRunFromArgs(args, out exitCode)) return true;
        if (InRef.Systems.Diagnostics.Smoke.ToolTipVisualSmokeHarness.TryRunFromArgs(args, out exitCode)) return true;
        if (InRef.Systems.Diagnostics.Smoke.AutoHideChromeVisualSmokeHarness.TryRunFromArgs(args, out exitCode)) return true;
        if (InRef.Systems.Diagnostics.Smoke.PenToolOptionsBarVisualSmokeHarness.TryRunFromArgs(args, out exitCode)) return true;
        if (InRef.Systems.Diagnostics.Smoke.ContextBarVisualSmokeHarness.TryRunFromArgs(args, out exitCode)) return true;
        if (InRef.Systems.Diagnostics.Smoke.VaultDockingSmokeHarness.TryRunFromArgs(args, out exitCode)) return true;
        if (InRef.Systems.Diagnostics.Smoke.ToolDetailsVisualSmokeHarness.TryRunFromArgs(args, out exitCode)) return true;
        if (InRef.Systems.Diagnostics.Smoke.TableFeatureSmokeHarness.TryRunFromArgs(args, out exitCode)) return true;
        if (InRef.Systems.Diagnostics.Smoke.ShapeArrowSmokeHarness.TryRunFromArgs(args, out exitCode)) return true;
        if (InRef.Systems.Diagnostics.Smoke.AssetPackAppendSmokeHarness.TryRunFromArgs(args, out exitCode)) return true;
        if (InRef.Systems.Diagnostics.Smoke.BoardPackageAppendSmokeHarness.TryRunFromArgs(args, out exitCode)) return true;
        if (InRef.Systems.Diagnostics.Smoke.FeedbackNotesSmokeHarness.TryRunFromArgs(args, out exitCode)) return true;
        if (InRef.Systems.Diagnostics.Smoke.PurchasedBrushRasterSmokeHarness.TryRunFromArgs(args, out exitCode)) return true;
        if (InRef.Systems.Diagnostics.Smoke.LinkedFolderSmokeHarness.TryRunFromArgs(args, out exitCode)) return true;
        if (InRef.Systems.Diagnostics.Smoke.ReferenceOverlayVisualSmokeHarness.TryRunFromArgs(args, out exitCode)) return true;
        if (InRef.Systems.Diagnostics.Smoke.TransformCropVisualSmokeHarness.TryRunFromArgs(args, out exitCode)) return true;
        if (InRef.Systems.Diagnostics.Smoke.RasterImageAdjustmentSmokeHarness.TryRunFromArgs(args, out exitCode)) return true;
        if (InRef.Systems.Diagnostics.Smoke.RasterJoinRegressionChecks.TryRunFromArgs(args, out exitCode)) return true;
        if (InRef.Systems.Diagnostics.Smoke.DrawingToolsSmokeHarness.TryRunFromArgs(args, out exitCode)) return true;
        if (InRef.Systems.Diagnostics.Smoke.PenJoinSmokeHarness.TryRunFromArgs(args, out exitCode)) return true;
        if (InRef.Systems.Diagnostics.Smoke.SmartPenColourSmokeHarness.TryRunFromArgs(args, out exitCode)) return true;
        if (InRef.Systems.Diagnostics.Smoke.RasterVisualSmokeHarness.TryRunFromArgs(args, out exitCode)) return true;
        if (Services.BoardContextMenuRegressionChecks.TryRunFromArgs(args, out exitCode)) return true;
        if (InRef.Systems.Diagnostics.Smoke.AiImageVariationSmokeHarness.TryRunFromArgs(args, out exitCode)) return true;
        if (InRef.Systems.Diagnostics.Smoke.BoardSelectionPopOutVisualSmokeHarness.TryRunFromArgs(args, out exitCode)) return true;
        if (Services.BoardAutoParentRegressionChecks.TryRunFromArgs(args, out exitCode)) return true;
        if (Services.BoardSmartAlignmentRegressionChecks.TryRunFromArgs(args, out exitCode)) return true;
        if (InRef.Systems.Diagnostics.Smoke.BoardProjectOrganizerSmokeHarness.TryRunFromArgs(args, out exitCode)) return true;
        // Same fallback as the pre-system group: 0 and false let App move on to the next stage.
        exitCode = 0;
        return false;
    }

    /// <summary>
    /// Last diagnostic stage: App calls it after setting explicit shutdown mode but before
    /// base.OnStartup, the login prompt and the editor window, so runners here run before any
    /// editor window exists.
    /// </summary>
    internal static bool TryRunExplicitShutdown(string[] args, out int exitCode)
    {
        // Each group receives the full argument array rather than what earlier groups left, so
        // every stage sees the same arguments, including ones matched by no runner.
        if (Services.ModelMaterialPerformanceHarness.TryRunFromArgs(args, out exitCode)) return true;
        if (Services.SnipToolSmokeHarness.TryRunFromArgs(args, out exitCode)) return true;
        if (Services.BoardPerformanceHarness.TryRunFromArgs(args, out exitCode)) return true;
        if (Services.PackedBoardPerformanceHarness.TryRunFromArgs(args, out exitCode)) return true;
        if (Services.SelectionPerformanceHarness.TryRunFromArgs(args, out exitCode)) return true;
        if (Services.RealMousePerformanceHarness.TryRunFromArgs(args, out exitCode)) return true;
        // App reads the exit code only when true is returned; false lets startup go on to the
        // login prompt and the main window.
        exitCode = 0;
        return false;
    }
}
