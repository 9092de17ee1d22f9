/*
 * Runs an end-to-end check of raster brush presets when its command-line switch is present. It
 * writes two brush preset files that share one preset id, plus a plain PNG, into a fresh folder,
 * scans that folder through the main view model, and then tests selection, deferred activation,
 * painting with undo and redo, and persistence across several fresh view models. Every view model
 * runs inside one isolated preferences profile opened in TryRunFromArgs, so whatever one view
 * model saves and disposes is what the next one reads, and the blocks must run in their written
 * order. Each check goes through Require, which throws at the first failed condition;
 * TryRunFromArgs catches that exception, records it in the report and sets exit code 1. Later
 * stages test tip dynamics, an optional delivered brush pack, a scratchpad control, pressure
 * handling and, when an origin is given, a remote catalogue, and they write PNG and JSON evidence
 * into the output directory.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using InRef.Controls;
using InRef.Models;
using InRef.Models.AssetLibrary;
using InRef.Services;
using InRef.Services.AssetLibrary;
using InRef.ViewModels;
using Application = System.Windows.Application;
using Size = System.Windows.Size;

namespace InRef.Systems.Diagnostics.Smoke;

/// <summary>
/// Native discovery → raster-tool selection → fresh edit-mode paint → undo/redo
/// probe for purchased/extern `.inrefbrush` assets. It uses an isolated
/// preferences profile and anonymous deterministic fixtures; no account,
/// clipboard, install-folder write, personal preference or user file
/// prompt participates.
/// </summary>
public static class PurchasedBrushRasterSmokeHarness
{
    /// <summary>
    /// Collects evidence and is serialized as indented JSON by WriteReports. Each bool is set only
    /// after its stage has passed, so on failure the set flags show how far the run got. Failures
    /// holds one message at most, because the first Require failure aborts the run.
    /// </summary>
    private sealed class PurchasedBrushRasterSmokeReport
    {
        /// <summary>
        /// Stamped once when the switch is recognised, before any fixture is written.
        /// </summary>
        public DateTime CreatedUtc { get; set; }

        public bool Passed { get; set; }

        public string OutputDirectory { get; set; } = string.Empty;

        public string FixtureDirectory { get; set; } = string.Empty;

        public string FixturePath { get; set; } = string.Empty;

        public string CollisionFixturePath { get; set; } = string.Empty;

        public string EditorImagePath { get; set; } = string.Empty;

        /// <summary>
        /// Recorded only on the first discovery pass (recordDiscovery true). Later refreshes never
        /// overwrite these counts.
        /// </summary>
        public int DiscoveredBrushCount { get; set; }

        public int BuiltInBrushCount { get; set; }

        public int InstalledBrushCount { get; set; }

        public int NonBrushEntryCount { get; set; }

        /// <summary>
        /// Number of scanned entries whose AssetId matches the fixture's. Both seeded files write
        /// the same preset id, so this count must be 2.
        /// </summary>
        public int DuplicatePresetIdEntryCount { get; set; }

        public bool DuplicateEntriesMappedDistinctly { get; set; }

        public bool DuplicateSecondRefreshRetained { get; set; }

        public bool DuplicateSecondReloadRetained { get; set; }

        public int SchemaVersion { get; set; }

        public double ParsedHardness { get; set; }

        public double ParsedFlow { get; set; }

        public bool SelectionPersisted { get; set; }

        public bool ToolDetailsPickerVisible { get; set; }

        public int ToolDetailsPickerItemCount { get; set; }

        /// <summary>
        /// Set inside the stroke-in-progress window, before the queued preset is allowed to apply.
        /// </summary>
        public bool DeferredPresetHeldDuringStroke { get; set; }

        public bool DeferredPresetAppliedAfterStroke { get; set; }

        public bool QueuedPresetCanceledByManualEdit { get; set; }

        public bool ManualCustomizationRetainedIdentity { get; set; }

        /// <summary>
        /// The size that the manual-customization probe set (25). Later stages use it as the
        /// expected persisted and reloaded size.
        /// </summary>
        public double ManualCustomizedSizePx { get; set; }

        public bool ManualCustomizationRefreshPreserved { get; set; }

        public bool ManualCustomizationDisposedWhileEditing { get; set; }

        public bool ManualCustomizationDisposePersisted { get; set; }

        public bool ManualCustomizationReloadPreserved { get; set; }

        public string DiscoveredAssetId { get; set; } = string.Empty;

        public string DuplicateFirstSelectionKey { get; set; } = string.Empty;

        public string DuplicateSecondSelectionKey { get; set; } = string.Empty;

        public string ActiveSelectionKey { get; set; } = string.Empty;

        public string ActiveBrushName { get; set; } = string.Empty;

        public string ToolDetailsSelectedTitle { get; set; } = string.Empty;

        public string ToolDetailsCapturePath { get; set; } = string.Empty;

        public string ToolDetailsCaptureSha256 { get; set; } = string.Empty;

        public string DeferredPresetName { get; set; } = string.Empty;

        public int ChangedPixelCount { get; set; }

        /// <summary>
        /// The colour actually passed to PaintSegment, with alpha scaled by opacity, formatted as
        /// eight upper-case hex digits.
        /// </summary>
        public string EffectivePaintArgb { get; set; } = string.Empty;

        public string BeforePaintSha256 { get; set; } = string.Empty;

        public string AfterPaintSha256 { get; set; } = string.Empty;

        public bool PaintCommitted { get; set; }

        public bool UndoRestored { get; set; }

        public bool RedoRestored { get; set; }

        public bool ReentryReapplied { get; set; }

        public bool ReloadReapplied { get; set; }

        public string ReportPath { get; set; } = string.Empty;

        public string SummaryPath { get; set; } = string.Empty;

        public string Error { get; set; } = string.Empty;

        public List<string> Failures { get; } = [];
    }

    /// <summary>
    /// TryRunFromArgs matches this case-insensitively. Without it the harness returns false and
    /// does nothing else.
    /// </summary>
    public const string CommandLineSwitch = "--purchased-brush-raster-smoke";

    // Anonymous, immutable `.inrefbrush` fixture.
    // Every key is jointly supported by the agreed `.inrefbrush` schema
    // and the shipped native parser: scalar settings only, no pressure or tip.
    private const string FixturePresetId = "asset-scatter-fine";
    /// <summary>
    /// Must match the name written into the file, because the picker search and the
    /// manual-customization identity check both compare against it.
    /// </summary>
    private const string FixtureName = "Scatter Fine";
    /// <summary>
    /// The source alpha byte is dropped when the preset is applied: 0xFF000000 | (0x722FAD68 &amp;
    /// 0x00FFFFFF) gives 0xFF2FAD68, which is ExpectedEditorArgb.
    /// </summary>
    private const uint FixtureSourceArgb = 0x722FAD68u;
    /// <summary>
    /// The opaque editor colour that the fixture maps to. RequirePersistedCustomPreferences and
    /// RequireCustomBrushSettings compare against it after reload.
    /// </summary>
    private const uint ExpectedEditorArgb = 0xFF2FAD68u;
    /// <summary>
    /// Must differ from at least one built-in brush width, because VerifyDeferredPresetApplication
    /// picks its queued preset by a width different from this one.
    /// </summary>
    private const double FixtureWidth = 18.0;
    private const double FixtureOpacity = 0.42;
    private const double FixtureHardness = 0.31;
    private const double FixtureFlow = 0.57;
    private const double FixtureSmoothing = 0.66;

    // A distinct, lawful second archive proves selection and persistence are
    // file-scoped rather than trusting the preset ID as identity.
    private const string CollisionName = "Scatter Dense";
    /// <summary>
    /// Every collision scalar differs from the fixture's, so RequireAppliedSettings can tell which
    /// of the two same-id files is actually active.
    /// </summary>
    private const uint CollisionSourceArgb = 0x994D72D9u;
    private const double CollisionWidth = 37.0;
    private const double CollisionOpacity = 0.73;
    private const double CollisionHardness = 0.84;
    private const double CollisionFlow = 0.28;
    private const double CollisionSmoothing = 0.15;
    /// <summary>
    /// Used both for the blank paint layer and for the PNG that backs the image item, so the
    /// document and its source image have the same dimensions.
    /// </summary>
    private const int CanvasWidth = 96;
    private const int CanvasHeight = 96;

    /// <summary>
    /// Builds the real raster options bar off-screen around the view model's context, lays it out,
    /// and selects the fixture through the context the way the UI would. It then renders the bar to
    /// a PNG as evidence. It requires raster edit mode to be active already, because otherwise the
    /// options bar exposes no raster brush context.
    /// </summary>
    private static void SelectThroughRealToolDetails(
        MainViewModel viewModel,
        LocalAssetLibraryEntry fixtureEntry,
        PurchasedBrushRasterSmokeReport report)
    {
        // Refreshes the options bar first so that its Content and ToolId reflect the current
        // raster edit mode before they are inspected.
        viewModel.ToolOptionsBar.Refresh();
        var context = viewModel.ToolOptionsBar.Content as RasterBrushOptionsBarContext
            ?? throw new InvalidOperationException(
                "Raster edit mode did not expose its bottom brush options context.");
        var selected = viewModel.ToolOptionsBar.ToolId == ToolDetailsId.RasterPaint;
        Require(selected, "Raster edit mode did not resolve the RasterPaint bottom action-bar descriptor.");
        // Refreshes the context so that Brushes reflects the library entries already scanned by
        // RefreshAndRequireFixture.
        context.Refresh();

        var view = new InRef.Controls.RasterBrushOptionsBarView
        {
            DataContext = context,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Top
        };
        // The 860 by 96 host matches the RenderTargetBitmap size at 96 DPI later on, so the
        // capture covers the laid-out bar exactly.
        var host = new Border
        {
            Width = 860,
            Height = 96,
            Padding = new Thickness(8),
            Child = view,
            SnapsToDevicePixels = true
        };
        // A resource reference so that the capture picks up the theme panel background whenever
        // that key resolves from application resources.
        host.SetResourceReference(Border.BackgroundProperty, "Brush.PanelBg");
        // The control is not in a window, so Measure, Arrange and UpdateLayout are what apply its
        // template. Without them Descendants would find no realized picker.
        host.Measure(new Size(host.Width, host.Height));
        host.Arrange(new Rect(0, 0, host.Width, host.Height));
        host.UpdateLayout();
        // SingleOrDefault makes a duplicated automation id throw instead of silently choosing one,
        // and the null-coalescing throw covers a picker that was never realized.
        var picker = Descendants<ToggleButton>(view)
                         .SingleOrDefault(control => string.Equals(
                             AutomationProperties.GetAutomationId(control),
                             "ToolOptions.Raster.BrushPicker",
                             StringComparison.Ordinal))
                     ?? throw new InvalidDataException("The real bottom action bar did not realize its raster-brush thumbnail picker.");
        // ActualWidth and ActualHeight are zero until arrangement, so these minimums confirm that
        // the layout pass really gave the picker space.
        Require(picker.Visibility == Visibility.Visible
                && picker.ActualWidth >= 220
                && picker.ActualHeight >= 24,
            "The bottom action-bar brush picker was not visibly arranged.");

        // Compares counts only, so it detects a partial binding but not a binding to different
        // entries of the same count.
        Require(context.Brushes.Count == viewModel.RasterBrushLibraryEntries.Count,
            "The bottom action-bar picker did not bind the complete raster brush collection.");
        // Searching for "Scatter Fine" must return exactly the fixture. "Scatter Dense" shares the
        // first word, so this also shows that the filter does not match on a shared prefix alone.
        context.BrushSearchText = FixtureName;
        Require(context.BrushResults.Cast<LocalAssetLibraryEntry>().SequenceEqual([fixtureEntry]),
            "The minimal brush menu did not filter the installed brush by title.");
        // Clears the filter before selecting, so later checks see the full collection.
        context.BrushSearchText = string.Empty;

        // Select through the same context boundary used by users.
        context.SelectedBrush = fixtureEntry;
        // Gives dispatcher-queued work about 20 ms to run, so that any binding or property-change
        // handling caused by the selection reaches the view model before it is checked.
        PumpDispatcher(TimeSpan.FromMilliseconds(20));
        host.UpdateLayout();
        Require(ReferenceEquals(viewModel.SelectedRasterBrushLibraryEntry, fixtureEntry),
            "Selecting the seeded brush through the bottom action bar did not update the editor model.");
        Require(ReferenceEquals(context.SelectedBrush, fixtureEntry),
            "The real brush menu context did not retain the seeded installed brush as its selection.");
        // Scans every realized element, not only buttons, so the absence check holds whatever
        // control type would carry that automation id.
        Require(!Descendants<FrameworkElement>(view).Any(control => string.Equals(
                AutomationProperties.GetAutomationId(control),
                "ToolOptions.Raster.OpenLibrary",
                StringComparison.Ordinal)),
            "The action bar still exposed a separate brush library/import button.");

        var renderTarget = new RenderTargetBitmap(860, 96,
            96, 96, System.Windows.Media.PixelFormats.Pbgra32);
        renderTarget.Render(host);
        // Freezing completes the render before encoding and makes the bitmap immutable.
        renderTarget.Freeze();
        SavePng(renderTarget, report.ToolDetailsCapturePath);
        var bytes = File.ReadAllBytes(report.ToolDetailsCapturePath);
        // The 5,000-byte floor is a rough guard against a blank or near-empty render, since a
        // uniform 860x96 PNG compresses to far less.
        Require(bytes.Length >= 5_000,
            "The raster bottom action-bar evidence capture was unexpectedly small.");
        report.ToolDetailsPickerVisible = true;
        report.ToolDetailsPickerItemCount = context.Brushes.Count;
        report.ToolDetailsSelectedTitle = context.SelectedBrush?.Title ?? string.Empty;
        // The hash is taken from the bytes read back from disk, so it matches the file that was
        // actually written.
        report.ToolDetailsCaptureSha256 = Hash(bytes);
    }

    /// <summary>
    /// Returns true only when an image has at least one fully transparent pixel and at least one
    /// pixel with nonzero alpha. A thumbnail baked onto an opaque card has no zero-alpha pixel and
    /// fails. An image with no pixels returns false.
    /// </summary>
    private static bool HasTransparentAndVisibleAlpha(string path)
    {
        // OnLoad reads the whole file right away, so the file handle is not held after this method
        // returns.
        var frame = BitmapFrame.Create(new Uri(path), BitmapCreateOptions.PreservePixelFormat,
            BitmapCacheOption.OnLoad);
        // Converts anything that is not Bgra32, so the alpha byte is always at offset 3 of each
        // 4-byte pixel.
        BitmapSource source = frame.Format == System.Windows.Media.PixelFormats.Bgra32
            ? frame
            : new FormatConvertedBitmap(frame, System.Windows.Media.PixelFormats.Bgra32, null, 0);
        // The checked multiplication throws on an overflowing width times height instead of
        // allocating a wrong-sized buffer.
        var pixels = new byte[checked(source.PixelWidth * source.PixelHeight * 4)];
        source.CopyPixels(pixels, source.PixelWidth * 4, 0);
        var hasTransparent = false;
        var hasVisible = false;
        // Steps through the alpha bytes only (3, 7, 11, ...) and stops as soon as both kinds of
        // pixel have been seen.
        for (var index = 3; index < pixels.Length && !(hasTransparent && hasVisible); index += 4)
        {
            hasTransparent |= pixels[index] == 0;
            hasVisible |= pixels[index] > 0;
        }

        return hasTransparent && hasVisible;
    }

    /// <summary>
    /// Returns false when the switch is absent, so the caller can carry on with normal startup.
    /// Otherwise it runs the whole harness and always returns true, with exitCode 0 on success and
    /// 1 on any exception.
    /// </summary>
    public static bool TryRunFromArgs(string[] args, out int exitCode)
    {
        exitCode = 0;
        // A null args array is treated as empty, so FindIndex returns -1 and the method returns
        // false.
        var values = args ?? [];
        var switchIndex = Array.FindIndex(values, value =>
            string.Equals(value, CommandLineSwitch, StringComparison.OrdinalIgnoreCase));
        if (switchIndex < 0)
        {
            return false;
        }

        // The argument right after the switch is the output directory unless it starts with "--".
        // For example, "--purchased-brush-raster-smoke out" uses the full path of "out", while
        // "--purchased-brush-raster-smoke --brush-pack-root p" falls back to the generated
        // diagnostics folder.
        var outputDirectory = Path.GetFullPath(
            switchIndex + 1 < values.Length && !values[switchIndex + 1].StartsWith("--", StringComparison.Ordinal)
                ? values[switchIndex + 1]
                : GeneratedArtifactPaths.Diagnostics("purchased-brush-raster-smoke"));
        // Every output path is fixed here, before the try block, so the catch block can still
        // write reports to the same locations.
        var report = new PurchasedBrushRasterSmokeReport
        {
            CreatedUtc = DateTime.UtcNow,
            OutputDirectory = outputDirectory,
            ReportPath = Path.Combine(outputDirectory, "purchased-brush-raster-smoke.json"),
            SummaryPath = Path.Combine(outputDirectory, "purchased-brush-raster-smoke.txt"),
            ToolDetailsCapturePath = Path.Combine(outputDirectory, "purchased-brush-raster-tool-details.png")
        };

        try
        {
            Directory.CreateDirectory(outputDirectory);
            // A new GUID folder on every run means scans never see fixtures left over from an
            // earlier run.
            report.FixtureDirectory = Path.Combine(outputDirectory,
                "isolated-library-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(report.FixtureDirectory);
            // Both files are written with the same preset id by WriteBrushFixture. Only the file
            // path, name and scalars tell them apart.
            report.FixturePath = WriteBrushFixture(report.FixtureDirectory,
                "scatter-fine.inrefbrush", FixtureName, FixtureSourceArgb, FixtureWidth,
                FixtureOpacity, FixtureHardness, FixtureFlow, FixtureSmoothing);
            // The collision file gets distinct scalars, so every later check can see which file is
            // active.
            report.CollisionFixturePath = WriteBrushFixture(report.FixtureDirectory,
                "scatter-dense.inrefbrush", CollisionName, CollisionSourceArgb, CollisionWidth,
                CollisionOpacity, CollisionHardness, CollisionFlow, CollisionSmoothing);
            // A normal PNG in the same directory proves the raster brush picker
            // inspects only `.inrefbrush` files.
            report.EditorImagePath = WritePng(report.FixtureDirectory, "ignored-by-brush-scanner.png",
                CanvasWidth, CanvasHeight, 0xFF_20_24_2A);

            // Every view model created below reads and writes this isolated profile until the
            // scope is disposed at the end of the try block.
            using var profileScope = UserPreferencesService.UseIsolatedProfileForDiagnostics(
                Path.Combine(outputDirectory, "profile"));
            // Starts from an empty persisted key, so the first discovery cannot restore a
            // selection from an earlier run.
            UserPreferencesService.Current.RasterBrushSelectionKey = string.Empty;
            string persistedSelectionKey;
            {
                // Each block holds its own view model, so each one is disposed before the next one
                // reads the preferences it saved.
                using var firstProcess = new MainViewModel(suppressStartupRecovery: true, createInitialBoard: true);
                // Clears the initial board so that the only item is the fixture image added below.
                firstProcess.Board.Clear();
                // This is the only call with recordDiscovery left true, so the report's counts and
                // built-in checks come from this first scan.
                var discovered = RefreshAndRequireFixture(firstProcess, report);
                var editable = AddEditableFixture(firstProcess, report.EditorImagePath);
                // EnterRasterImageEditAsync must complete before the tool details are inspected,
                // because the raster options context exists only in edit mode.
                var enteredRasterMode = WaitForTask(
                    firstProcess.EnterRasterImageEditAsync(editable.Item), TimeSpan.FromSeconds(10),
                    "initial raster edit entry");
                Require(enteredRasterMode, "Raster image edit mode did not activate for the fixture image.");
                // This call is the selection step. The fixture becomes active through the options
                // bar context, not by setting the view model property directly.
                SelectThroughRealToolDetails(firstProcess, discovered, report);
                RequireAppliedSettings(firstProcess, discovered, "real Tool Details selection");
                // Kept outside the block so that the second view model can compare its restored
                // key against it.
                persistedSelectionKey = firstProcess.ActiveRasterBrushSelectionKey;
                report.ActiveSelectionKey = persistedSelectionKey;
                report.ActiveBrushName = firstProcess.ActiveRasterBrushName;
                report.SelectionPersisted = string.Equals(
                    UserPreferencesService.Current.RasterBrushSelectionKey,
                    persistedSelectionKey,
                    StringComparison.Ordinal);
                Require(report.SelectionPersisted,
                    "Selecting the installed brush did not persist its stable selection key.");

                // Switches to the collision file and back. The returned entry replaces discovered
                // because the refresh inside that call creates new entry instances.
                discovered = VerifyDuplicatePresetIdentity(firstProcess, discovered, report);
                Require(string.Equals(firstProcess.ActiveRasterBrushSelectionKey,
                        persistedSelectionKey, StringComparison.Ordinal),
                    "The duplicate-ID regression did not restore the original purchased brush.");

                // Must come after the duplicate check, because it expects the fixture to be active
                // and leaves the fixture active afterwards.
                VerifyDeferredPresetApplication(firstProcess, discovered, report);

                // Paints with the fixture's settings after the deferred probe has reset them to
                // the authored values.
                VerifyPaintingAndHistory(
                    firstProcess, editable.Item, editable.Document, editable.Layer, report);
                // Exiting and re-entering edit mode must reapply the same preset, which
                // RequireAppliedSettings checks against the refreshed entry.
                firstProcess.ExitRasterImageEditMode();
                Require(!firstProcess.IsRasterImageEditMode, "Raster image edit mode did not exit.");
                Require(WaitForTask(
                        firstProcess.EnterRasterImageEditAsync(editable.Item),
                        TimeSpan.FromSeconds(10), "raster edit re-entry"),
                    "Raster image edit mode did not reactivate.");
                RequireAppliedSettings(firstProcess, discovered, "edit re-entry");
                report.ReentryReapplied = true;
                firstProcess.ExitRasterImageEditMode();
                // Clears the dirty flag before disposal, presumably so that disposing the view
                // model does not act on unsaved board changes.
                firstProcess.Board.IsDirty = false;
            }

            {
                // A new view model in the same profile plays the part of a fresh editor launch
                // that reads the key persisted by the first block.
                using var secondProcess = new MainViewModel(suppressStartupRecovery: true, createInitialBoard: true);
                secondProcess.Board.Clear();
                // recordDiscovery false keeps the first scan's counts and skips the built-in
                // checks that have already passed.
                var restored = RefreshAndRequireFixture(secondProcess, report, recordDiscovery: false);
                // The selection must already resolve right after the scan, before any edit mode,
                // which shows that the scan restores the persisted key by itself.
                Require(ReferenceEquals(secondProcess.SelectedRasterBrushLibraryEntry, restored),
                    "A fresh editor view model did not resolve the persisted installed-brush selection.");
                Require(string.Equals(secondProcess.ActiveRasterBrushSelectionKey,
                        persistedSelectionKey, StringComparison.Ordinal),
                    "A fresh editor view model did not restore the stable installed-brush selection key.");
                var editable = AddEditableFixture(secondProcess, report.EditorImagePath);
                var enteredRasterMode = WaitForTask(
                    secondProcess.EnterRasterImageEditAsync(editable.Item),
                    TimeSpan.FromSeconds(10), "fresh editor raster edit entry");
                Require(enteredRasterMode, "A fresh editor view model could not enter raster image editing.");
                // Applied settings must equal the authored fixture values again, since the first
                // block reset them after its manual-size probe.
                RequireAppliedSettings(secondProcess, restored, "fresh editor reload");
                report.ReloadReapplied = true;
                secondProcess.ExitRasterImageEditMode();
                secondProcess.Board.IsDirty = false;
            }

            // Customizations are valid only for this brush's settings context.
            // A manual size edit must survive a data refresh, then
            // disposing it during edit mode must persist those same scalars.
            {
                // This view model is disposed while still in raster edit mode. That disposal is
                // the path whose persistence RequirePersistedCustomPreferences checks afterwards.
                using var customProcess = new MainViewModel(suppressStartupRecovery: true, createInitialBoard: true);
                customProcess.Board.Clear();
                var discovered = RefreshAndRequireFixture(customProcess, report, recordDiscovery: false);
                var editable = AddEditableFixture(customProcess, report.EditorImagePath);
                var entered = WaitForTask(
                    customProcess.EnterRasterImageEditAsync(editable.Item),
                    TimeSpan.FromSeconds(10), "manual-customization raster edit entry");
                Require(entered, "The manual-customization probe could not enter raster image editing.");
                RequireAppliedSettings(customProcess, discovered, "manual-customization setup");

                // Sets size 25 and refreshes. The edit mode is deliberately not exited, so
                // disposal happens while editing.
                VerifyManualCustomizationRefresh(customProcess, report);
                Require(customProcess.IsRasterImageEditMode,
                    "The manual-customization probe left raster edit mode before disposal.");
                report.ManualCustomizationDisposedWhileEditing = true;
                customProcess.Board.IsDirty = false;
            }

            // Runs after customProcess is disposed, so it reads only what disposal wrote to the
            // shared profile.
            RequirePersistedCustomPreferences(report.ManualCustomizedSizePx);
            report.ManualCustomizationDisposePersisted = true;

            {
                // A fresh view model must load the customized size of 25 together with the other
                // authored fixture scalars, first after the scan, then after edit entry, and again
                // after another refresh.
                using var customProcess = new MainViewModel(suppressStartupRecovery: true, createInitialBoard: true);
                customProcess.Board.Clear();
                RefreshAndRequireFixture(customProcess, report, recordDiscovery: false);
                RequireCustomBrushSettings(customProcess, report.ManualCustomizedSizePx,
                    "fresh custom-settings view model load");
                var editable = AddEditableFixture(customProcess, report.EditorImagePath);
                var entered = WaitForTask(
                    customProcess.EnterRasterImageEditAsync(editable.Item),
                    TimeSpan.FromSeconds(10), "reloaded custom-settings raster edit entry");
                Require(entered, "The reloaded custom-settings probe could not enter raster image editing.");
                RequireCustomBrushSettings(customProcess, report.ManualCustomizedSizePx,
                    "fresh custom-settings raster edit entry");
                // A library refresh must not reapply the authored width of 18 over the saved
                // custom size.
                WaitForTask(
                    customProcess.RefreshRasterBrushLibraryAsync(report.FixtureDirectory),
                    TimeSpan.FromSeconds(20), "brush refresh after custom-settings reload");
                RequireCustomBrushSettings(customProcess, report.ManualCustomizedSizePx,
                    "fresh custom-settings refresh");
                report.ManualCustomizationReloadPreserved = true;
                customProcess.ExitRasterImageEditMode();
                customProcess.Board.IsDirty = false;
            }

            // Uses the raw args, not the parsed output value, because it looks for its own pack
            // and origin switches.
            VerifyBrushDynamicsAndPack(args, outputDirectory);

            // Set only after every stage has returned, so a passing report means no Require threw.
            report.Passed = true;
            WriteReports(report);
            Console.WriteLine(
                $"PURCHASED BRUSH RASTER SMOKE PASSED: {report.ReportPath}; " +
                $"brushes={report.DiscoveredBrushCount}; changedPixels={report.ChangedPixelCount}");
        }
        catch (Exception ex)
        {
            // Any exception, whether a Require failure, a timeout or an I/O error, ends up here.
            // The run stops at the first one.
            exitCode = 1;
            report.Passed = false;
            report.Error = ex.ToString();
            report.Failures.Add(ex.Message);
            // Failures while writing the report are swallowed, so the original exception is still
            // printed below.
            try
            {
                Directory.CreateDirectory(outputDirectory);
                WriteReports(report);
            }
            catch
            {
            }
            Console.Error.WriteLine("PURCHASED BRUSH RASTER SMOKE FAILED: " + ex);
        }

        // True here means only that the switch was handled. The outcome is carried in exitCode.
        return true;
    }

    /// <summary>
    /// Scans the fixture folder and returns the entry for the first fixture file, after checking
    /// that both seeded files parsed with their exact values. When recordDiscovery is true it also
    /// fills the report's counts and checks the built-in set. Entries are located by full path, so
    /// the two same-id files never get mixed up.
    /// </summary>
    private static LocalAssetLibraryEntry RefreshAndRequireFixture(
        MainViewModel viewModel,
        PurchasedBrushRasterSmokeReport report,
        bool recordDiscovery = true)
    {
        // Blocks while still pumping the dispatcher, so a refresh that posts work back to the UI
        // thread can finish.
        WaitForTask(viewModel.RefreshRasterBrushLibraryAsync(report.FixtureDirectory),
            TimeSpan.FromSeconds(20), "isolated brush-library refresh");
        Require(!viewModel.IsRasterBrushLibraryLoading,
            "The raster brush library remained in its loading state.");
        // Takes a snapshot, so the checks below are not affected if the collection changes while
        // they run.
        var entries = viewModel.RasterBrushLibraryEntries.ToArray();
        Require(entries.Length > 0, "The brush-only scanner returned no usable entries.");
        Require(entries.All(entry => entry.Kind == LocalAssetLibraryContentKind.Brush),
            "The brush-only refresh leaked a non-brush asset into the raster picker.");
        Require(entries.All(entry => entry.BrushPreset is not null),
            "The raster picker retained a brush entry without usable preset metadata.");

        // Single throws when no entry has the fixture path or more than one does, so both a
        // missing entry and a duplicated entry fail here. Paths are compared case-insensitively
        // after normalization.
        var fixtureEntry = entries.Single(entry =>
            !string.IsNullOrWhiteSpace(entry.FilePath) &&
            string.Equals(Path.GetFullPath(entry.FilePath), Path.GetFullPath(report.FixturePath),
                StringComparison.OrdinalIgnoreCase));
        var collisionEntry = entries.Single(entry =>
            !string.IsNullOrWhiteSpace(entry.FilePath) &&
            string.Equals(Path.GetFullPath(entry.FilePath), Path.GetFullPath(report.CollisionFixturePath),
                StringComparison.OrdinalIgnoreCase));
        Require(fixtureEntry.IsReadable, "The seeded .inrefbrush asset was not readable.");
        Require(fixtureEntry.Availability == LocalAssetLibraryAvailability.Installed,
            "The seeded .inrefbrush asset was not exposed as installed.");
        Require(fixtureEntry.UseMode == LocalAssetLibraryUseMode.ApplyBrush,
            "The seeded .inrefbrush asset did not expose the ApplyBrush use mode.");
        Require(fixtureEntry.Origin == LocalAssetLibraryOrigin.LocalFile,
            "The isolated acquired-brush fixture did not retain local-file origin metadata.");
        // The asset id is the preset id with a "brush:" prefix, so both files are expected to
        // share "brush:asset-scatter-fine".
        Require(string.Equals(fixtureEntry.AssetId, "brush:" + FixturePresetId,
                StringComparison.Ordinal),
            "The acquired brush did not expose its stable schema asset id.");
        Require(string.Equals(fixtureEntry.ProviderId, "local-files", StringComparison.Ordinal),
            "The isolated acquired brush did not expose the expected provider id.");

        var fixturePreset = fixtureEntry.BrushPreset
            ?? throw new InvalidDataException("The discovered fixture did not expose parsed brush metadata.");
        // The fixtures are written with schemaVersion 1, unlike the built-ins, which are checked
        // for version 2 below.
        Require(fixturePreset.SchemaVersion == 1,
            "The .inrefbrush schema version was not retained.");
        Require(string.Equals(fixturePreset.PresetId, FixturePresetId, StringComparison.Ordinal),
            "The .inrefbrush preset id was not retained.");
        Require(string.Equals(fixturePreset.Name, FixtureName, StringComparison.Ordinal),
            "The .inrefbrush display name was not retained.");
        Require(fixturePreset.ColorArgb == FixtureSourceArgb,
            "The .inrefbrush source colour was not parsed.");
        Require(NearlyEqual(fixturePreset.WidthPx, FixtureWidth),
            "The .inrefbrush width was not parsed.");
        Require(NearlyEqual(fixturePreset.Opacity, FixtureOpacity),
            "The .inrefbrush opacity was not parsed.");
        Require(NearlyEqual(fixturePreset.Hardness, FixtureHardness),
            "The .inrefbrush hardness was not parsed.");
        Require(NearlyEqual(fixturePreset.Flow, FixtureFlow),
            "The .inrefbrush flow was not parsed.");
        Require(NearlyEqual(fixturePreset.Smoothing, FixtureSmoothing),
            "The .inrefbrush smoothing was not parsed.");
        var collisionPreset = collisionEntry.BrushPreset
            ?? throw new InvalidDataException("The duplicate-ID fixture did not expose parsed brush metadata.");
        // Confirms that the two files really do collide on identity. Otherwise the
        // duplicate-selection test would be comparing two unrelated brushes.
        Require(string.Equals(collisionEntry.AssetId, fixtureEntry.AssetId, StringComparison.Ordinal) &&
                string.Equals(collisionPreset.PresetId, fixturePreset.PresetId, StringComparison.Ordinal),
            "The duplicate-ID fixtures did not exercise the same provider asset identity.");
        // Every collision scalar is checked, so a parser that copied the first file's values into
        // the second entry would fail.
        Require(string.Equals(collisionPreset.Name, CollisionName, StringComparison.Ordinal) &&
                collisionPreset.ColorArgb == CollisionSourceArgb &&
                NearlyEqual(collisionPreset.WidthPx, CollisionWidth) &&
                NearlyEqual(collisionPreset.Opacity, CollisionOpacity) &&
                NearlyEqual(collisionPreset.Hardness, CollisionHardness) &&
                NearlyEqual(collisionPreset.Flow, CollisionFlow) &&
                NearlyEqual(collisionPreset.Smoothing, CollisionSmoothing),
            "The duplicate-ID fixture did not retain its distinct scalar fingerprint.");

        if (recordDiscovery)
        {
        report.DiscoveredBrushCount = entries.Length;
        report.BuiltInBrushCount = entries.Count(entry =>
            entry.Origin == LocalAssetLibraryOrigin.BuiltIn);
        report.InstalledBrushCount = entries.Count(entry =>
            entry.Origin != LocalAssetLibraryOrigin.BuiltIn);
        report.NonBrushEntryCount = entries.Count(entry =>
            entry.Kind != LocalAssetLibraryContentKind.Brush);
        report.DiscoveredAssetId = fixtureEntry.AssetId;
        report.SchemaVersion = fixturePreset.SchemaVersion;
        report.ParsedHardness = fixturePreset.Hardness;
        report.ParsedFlow = fixturePreset.Flow;
        // Counts every entry sharing the fixture's asset id. Only the two seeded files are
        // expected to share it.
        report.DuplicatePresetIdEntryCount = entries.Count(entry =>
            string.Equals(entry.AssetId, fixtureEntry.AssetId, StringComparison.Ordinal));
        var builtIns = entries.Where(entry =>
            entry.Origin == LocalAssetLibraryOrigin.BuiltIn).ToArray();
            // At least 11 built-in entries are required, so the packaged set must be present next
            // to the isolated fixtures.
            Require(report.BuiltInBrushCount >= 11,
                "The raster picker lost its packaged built-in brush asset set.");
            // Every built-in must be schema 2 with tip and thumbnail files that exist on disk. One
            // missing file fails the whole check.
            Require(builtIns.All(entry =>
                    entry.BrushPreset?.SchemaVersion == 2 &&
                    entry.BrushPreset.HasTipAsset &&
                    entry.BrushPreset.HasThumbnailAsset &&
                    File.Exists(entry.BrushPreset.TipSourcePath) &&
                    File.Exists(entry.BrushPreset.ThumbnailSourcePath)),
                "A built-in brush did not retain its v2 tip and thumbnail assets.");
            // Each built-in thumbnail is decoded from disk, so this step costs one image load per
            // built-in.
            Require(builtIns.All(entry => HasTransparentAndVisibleAlpha(
                    entry.BrushPreset!.ThumbnailSourcePath)),
                "A built-in brush thumbnail retained a baked card instead of a transparent theme-ready mark.");
            // At least four distinct collection ids among the built-ins.
            Require(builtIns.Select(entry => entry.BrushPreset!.CollectionId)
                    .Distinct(StringComparer.Ordinal).Count() >= 4,
                "Built-in brushes did not retain collection metadata for future store grouping.");
        // Non-built-in entries must be exactly the two seeded files. The PNG in the same folder,
        // or any third source, would change this count.
        Require(report.InstalledBrushCount == 2,
            "The isolated scan did not expose both seeded installed brushes.");
        Require(report.DuplicatePresetIdEntryCount == 2,
            "The scanner did not retain both file-backed entries sharing one preset id.");
        }

        return fixtureEntry;
    }

    /// <summary>
    /// Switches between the two same-id files and checks that each gets its own path-qualified key,
    /// that the second key survives a refresh and a fresh view model, and that selecting the first
    /// file again persists the first key. It returns the refreshed entry for the first file,
    /// because earlier references are stale after refreshing.
    /// </summary>
    private static LocalAssetLibraryEntry VerifyDuplicatePresetIdentity(
        MainViewModel viewModel,
        LocalAssetLibraryEntry fixtureEntry,
        PurchasedBrushRasterSmokeReport report)
    {
        // At this point the fixture must already have been selected through the options bar.
        var firstKey = viewModel.ActiveRasterBrushSelectionKey;
        Require(firstKey.Contains("|file:", StringComparison.Ordinal),
            "The first duplicate-ID brush did not receive a path-qualified selection key.");
        RequireAppliedSettings(viewModel, fixtureEntry, "first duplicate-ID selection");

        // EntryByPath is used instead of searching by preset id, because both entries share that
        // id.
        var collision = EntryByPath(viewModel, report.CollisionFixturePath);
        viewModel.SelectedRasterBrushLibraryEntry = collision;
        RequireAppliedSettings(viewModel, collision, "second duplicate-ID selection");
        // The key must include the "|file:" hash segment, since provider and asset id alone are
        // identical for both files.
        var secondKey = viewModel.ActiveRasterBrushSelectionKey;
        Require(secondKey.Contains("|file:", StringComparison.Ordinal) &&
                !string.Equals(secondKey, firstKey, StringComparison.Ordinal),
            "Two files sharing a preset id did not receive distinct path-qualified selection keys.");
        report.DuplicateFirstSelectionKey = firstKey;
        report.DuplicateSecondSelectionKey = secondKey;
        report.DuplicateEntriesMappedDistinctly = true;

        // After refreshing, the entry instances are new, so the collision entry is looked up again
        // by path before comparing.
        WaitForTask(viewModel.RefreshRasterBrushLibraryAsync(report.FixtureDirectory),
            TimeSpan.FromSeconds(20), "duplicate-ID brush refresh");
        var refreshedCollision = EntryByPath(viewModel, report.CollisionFixturePath);
        RequireAppliedSettings(viewModel, refreshedCollision, "duplicate-ID refresh");
        Require(string.Equals(viewModel.ActiveRasterBrushSelectionKey, secondKey, StringComparison.Ordinal),
            "Refreshing the library changed the selected duplicate-ID brush key.");
        report.DuplicateSecondRefreshRetained = true;

        // Created while the outer view model is still alive, and sharing its profile, so it reads
        // the second key persisted by the selection above.
        using (var freshProcess = new MainViewModel(suppressStartupRecovery: true, createInitialBoard: true))
        {
            freshProcess.Board.Clear();
            RefreshAndRequireFixture(freshProcess, report, recordDiscovery: false);
            var persistedCollision = EntryByPath(freshProcess, report.CollisionFixturePath);
            Require(ReferenceEquals(freshProcess.SelectedRasterBrushLibraryEntry, persistedCollision) &&
                    string.Equals(freshProcess.ActiveRasterBrushSelectionKey, secondKey, StringComparison.Ordinal),
                "A fresh editor did not resolve the persisted second duplicate-ID brush.");
            var editable = AddEditableFixture(freshProcess, report.EditorImagePath);
            var enteredRasterMode = WaitForTask(
                freshProcess.EnterRasterImageEditAsync(editable.Item), TimeSpan.FromSeconds(10),
                "duplicate-ID fresh editor entry");
            Require(enteredRasterMode, "The duplicate-ID reload probe could not enter raster edit mode.");
            // Entering edit mode in this fresh instance must apply the collision file's scalars,
            // not the fixture's.
            RequireAppliedSettings(freshProcess, persistedCollision, "duplicate-ID fresh editor reload");
            report.DuplicateSecondReloadRetained = true;
            freshProcess.ExitRasterImageEditMode();
            freshProcess.Board.IsDirty = false;
        }

        // Leave the original selected for the persistence assertions that follow.
        var restored = EntryByPath(viewModel, report.FixturePath);
        // Selecting the first file again overwrites the persisted key, so later blocks and the
        // second view model start from the fixture.
        viewModel.SelectedRasterBrushLibraryEntry = restored;
        RequireAppliedSettings(viewModel, restored, "restoring first duplicate-ID brush");
        Require(string.Equals(UserPreferencesService.Current.RasterBrushSelectionKey, firstKey,
                StringComparison.Ordinal),
            "Restoring the first duplicate-ID brush did not persist its path-qualified key.");
        return restored;
    }

    /// <summary>
    /// Finds the single library entry whose normalized file path matches, case-insensitively. It
    /// throws when none matches or when more than one does.
    /// </summary>
    private static LocalAssetLibraryEntry EntryByPath(
        MainViewModel viewModel,
        string path) =>
        viewModel.RasterBrushLibraryEntries.Single(entry =>
            !string.IsNullOrWhiteSpace(entry.FilePath) &&
            string.Equals(Path.GetFullPath(entry.FilePath), Path.GetFullPath(path),
                StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Checks that the entry is selected, and that the name, the selection key and all six scalars
    /// equal the entry's preset. The stage text is appended to each failure message to show which
    /// step broke.
    /// </summary>
    private static void RequireAppliedSettings(
        MainViewModel viewModel,
        LocalAssetLibraryEntry entry,
        string stage)
    {
        var preset = entry.BrushPreset
            ?? throw new InvalidDataException("The brush used for " + stage + " had no preset metadata.");
        // Reference equality rather than value equality, so a stale entry from before a refresh
        // fails here.
        Require(ReferenceEquals(viewModel.SelectedRasterBrushLibraryEntry, entry),
            "The installed brush was not the selected raster library entry after " + stage + ".");
        Require(string.Equals(viewModel.ActiveRasterBrushName, preset.Name, StringComparison.Ordinal),
            "The active raster brush name was not restored after " + stage + ".");
        // The key is recomputed independently by ExpectedSelectionKey, so any change to the view
        // model's key format shows up as a mismatch.
        Require(string.Equals(viewModel.ActiveRasterBrushSelectionKey,
                ExpectedSelectionKey(entry), StringComparison.Ordinal),
            "The active raster brush selection key was unstable after " + stage + ".");
        Require(viewModel.RasterPaintSubTool == RasterPaintSubToolKind.Brush,
            "Selecting the asset did not activate the raster Brush tool after " + stage + ".");
        // The preset's alpha is replaced with 0xFF. For the fixture, 0x722FAD68 maps to
        // 0xFF2FAD68.
        Require(viewModel.RasterBrushColorArgb == (0xFF000000u | (preset.ColorArgb & 0x00FFFFFFu)),
            "The brush colour did not map into the editor's opaque base colour after " + stage + ".");
        Require(NearlyEqual(viewModel.RasterBrushSizePx, preset.WidthPx),
            "The brush width did not map into raster painting after " + stage + ".");
        Require(NearlyEqual(viewModel.RasterBrushOpacity, preset.Opacity),
            "The brush opacity did not map into raster painting after " + stage + ".");
        Require(NearlyEqual(viewModel.RasterBrushHardness, preset.Hardness),
            "The brush hardness did not map into raster painting after " + stage + ".");
        Require(NearlyEqual(viewModel.RasterBrushFlow, preset.Flow),
            "The brush flow did not map into raster painting after " + stage + ".");
        Require(NearlyEqual(viewModel.RasterBrushSmoothing, preset.Smoothing),
            "The brush smoothing did not map into raster painting after " + stage + ".");
    }

    /// <summary>
    /// Rebuilds the selection key as provider|assetId, and adds |file: plus a 24-hex-digit hash
    /// when the entry has a file path. For the fixture this gives
    /// "local-files|brush:asset-scatter-fine|file:" followed by the first 24 lowercase hex digits
    /// of the SHA-256 of its lowercased forward-slash full path.
    /// </summary>
    private static string ExpectedSelectionKey(LocalAssetLibraryEntry entry)
    {
        // An empty provider becomes "unknown". The provider is trimmed and lowercased, so
        // differently cased provider ids produce the same key.
        var provider = string.IsNullOrWhiteSpace(entry.ProviderId)
            ? "unknown"
            : entry.ProviderId.Trim().ToLowerInvariant();
        // Without an asset id, the key falls back to "preset:" plus the preset id. A missing
        // preset gives "preset:" alone.
        var assetId = !string.IsNullOrWhiteSpace(entry.AssetId)
            ? entry.AssetId.Trim()
            : "preset:" + (entry.BrushPreset?.PresetId ?? string.Empty).Trim();
        var logicalKey = provider + "|" + assetId;
        // Entries without a file get only the logical key, so two fileless entries with the same
        // asset id would share one key.
        if (string.IsNullOrWhiteSpace(entry.FilePath))
        {
            return logicalKey;
        }

        // Lowercasing and forward slashes make the hash independent of path case and separator
        // style.
        var canonicalPath = Path.GetFullPath(entry.FilePath).Replace('\\', '/').ToLowerInvariant();
        // 24 hex digits keep the first 12 bytes of the digest.
        var fileHash = Convert.ToHexString(
            SHA256.HashData(Encoding.UTF8.GetBytes(canonicalPath))).ToLowerInvariant()[..24];
        return logicalKey + "|file:" + fileHash;
    }

    /// <summary>
    /// Selects a built-in brush while a stroke is marked in progress and checks that nothing
    /// changes until the stroke ends, after which the queued preset applies, persists and loads its
    /// tip runtime. It then queues again, edits the size by hand mid-stroke, and checks that the
    /// manual edit cancels the queued preset. It finishes by resetting the fixture to its authored
    /// values.
    /// </summary>
    private static void VerifyDeferredPresetApplication(
        MainViewModel viewModel,
        LocalAssetLibraryEntry fixtureEntry,
        PurchasedBrushRasterSmokeReport report)
    {
        // Choose a lawful built-in whose scalar set intentionally differs from
        // the seeded fixture. The selection may be visible, but its personal
        // settings must not mutate while the existing stroke owns the layer.
        var deferred = viewModel.RasterBrushLibraryEntries.First(entry =>
            entry.Origin == LocalAssetLibraryOrigin.BuiltIn &&
            entry.BrushPreset is not null &&
            !NearlyEqual(entry.BrushPreset.WidthPx, FixtureWidth));
        // First throws when no built-in with a different width exists.
        var deferredPreset = deferred.BrushPreset
            ?? throw new InvalidDataException("The deferred brush probe did not expose preset metadata.");

        // Snapshot of every live value, so that the checks during the stroke can show that nothing
        // moved.
        var beforeKey = viewModel.ActiveRasterBrushSelectionKey;
        var beforeName = viewModel.ActiveRasterBrushName;
        var beforeColor = viewModel.RasterBrushColorArgb;
        var beforeSize = viewModel.RasterBrushSizePx;
        var beforeOpacity = viewModel.RasterBrushOpacity;
        var beforeHardness = viewModel.RasterBrushHardness;
        var beforeFlow = viewModel.RasterBrushFlow;
        var beforeSmoothing = viewModel.RasterBrushSmoothing;
        var beforePersisted = UserPreferencesService.Current.RasterBrushSelectionKey;

        // Marks a stroke as active. The finally block below clears the mark even when a Require
        // throws inside.
        viewModel.SetRasterStrokeInProgress(true);
        try
        {
            // The picker selection changes at once, while the active key, the scalars and the
            // persisted key must all stay put.
            viewModel.SelectedRasterBrushLibraryEntry = deferred;
            Require(ReferenceEquals(viewModel.SelectedRasterBrushLibraryEntry, deferred),
                "The picker did not expose the preset queued for the next stroke.");
            Require(string.Equals(viewModel.ActiveRasterBrushSelectionKey, beforeKey, StringComparison.Ordinal),
                "Selecting a preset during a stroke changed the active brush key before stroke completion.");
            Require(string.Equals(viewModel.ActiveRasterBrushName, beforeName, StringComparison.Ordinal),
                "Selecting a preset during a stroke changed the active brush name before stroke completion.");
            Require(viewModel.RasterBrushColorArgb == beforeColor
                    && NearlyEqual(viewModel.RasterBrushSizePx, beforeSize)
                    && NearlyEqual(viewModel.RasterBrushOpacity, beforeOpacity)
                    && NearlyEqual(viewModel.RasterBrushHardness, beforeHardness)
                    && NearlyEqual(viewModel.RasterBrushFlow, beforeFlow)
                    && NearlyEqual(viewModel.RasterBrushSmoothing, beforeSmoothing),
                "Selecting a preset during a stroke mutated live raster brush scalars.");
            Require(string.Equals(UserPreferencesService.Current.RasterBrushSelectionKey,
                    beforePersisted, StringComparison.Ordinal),
                "Selecting a preset during a stroke persisted it before stroke completion.");
            // The status text must mention "after the current stroke", which tells the user the
            // preset is queued.
            Require(viewModel.RasterBrushLibraryStatus.Contains("after the current stroke",
                    StringComparison.OrdinalIgnoreCase),
                "The picker did not explain that its queued preset activates after the current stroke.");
            report.DeferredPresetHeldDuringStroke = true;
        }
        finally
        {
            viewModel.SetRasterStrokeInProgress(false);
        }

        // Clearing the stroke mark is the trigger for the queued preset to apply.
        Require(ReferenceEquals(viewModel.SelectedRasterBrushLibraryEntry, deferred),
            "The queued preset was not selected after stroke completion.");
        Require(string.Equals(viewModel.ActiveRasterBrushName, deferredPreset.Name, StringComparison.Ordinal),
            "The queued preset name was not activated after stroke completion.");
        // The same alpha-replacement colour mapping as RequireAppliedSettings, applied to the
        // built-in preset.
        Require(viewModel.RasterBrushColorArgb == (0xFF000000u | (deferredPreset.ColorArgb & 0x00FFFFFFu))
                && NearlyEqual(viewModel.RasterBrushSizePx, deferredPreset.WidthPx)
                && NearlyEqual(viewModel.RasterBrushOpacity, deferredPreset.Opacity)
                && NearlyEqual(viewModel.RasterBrushHardness, deferredPreset.Hardness)
                && NearlyEqual(viewModel.RasterBrushFlow, deferredPreset.Flow)
                && NearlyEqual(viewModel.RasterBrushSmoothing, deferredPreset.Smoothing),
            "The queued preset scalars were not activated after stroke completion.");
        Require(string.Equals(UserPreferencesService.Current.RasterBrushSelectionKey,
                viewModel.ActiveRasterBrushSelectionKey, StringComparison.Ordinal),
            "The queued preset was not persisted when it became active.");
        // Built-ins are schema 2 with tips, so after applying one the runtime must hold a mask and
        // the preset's spacing and angle.
        var runtime = RasterBrushTipRuntimeState.For(viewModel);
        Require(runtime.Mask is not null
                && NearlyEqual(runtime.Spacing, deferredPreset.Spacing)
                && NearlyEqual(runtime.AngleDegrees, deferredPreset.AngleDegrees),
            "The queued v2 preset did not activate its packaged tip-mask runtime state.");
        report.DeferredPresetName = deferredPreset.Name;
        report.DeferredPresetAppliedAfterStroke = true;

        // Restores the fixture before the cancellation probe, so that beforeKey again names the
        // active brush.
        viewModel.SelectedRasterBrushLibraryEntry = fixtureEntry;
        RequireAppliedSettings(viewModel, fixtureEntry, "restoring the fixture after deferred application");

        // A manual scalar edit is the user's current intent. If a preset was
        // queued before the stroke ended, cancel that deferred replacement.
        const double manualSize = 21.0;
        // No try/finally here. When a check fails below, the run aborts anyway.
        viewModel.SetRasterStrokeInProgress(true);
        // Queues the built-in again. The status check that follows confirms the queue exists
        // before the manual edit.
        viewModel.SelectedRasterBrushLibraryEntry = deferred;
        Require(viewModel.RasterBrushLibraryStatus.Contains("after the current stroke",
                StringComparison.OrdinalIgnoreCase),
            "The cancellation probe did not first queue its preset for stroke completion.");
        // A manual size edit during the stroke must drop the queued preset and switch the picker
        // back to the active fixture.
        viewModel.RasterBrushSizePx = manualSize;
        // Read before the stroke ends, so it shows the status as it was right after the manual
        // edit.
        var manualStatus = viewModel.RasterBrushLibraryStatus;
        viewModel.SetRasterStrokeInProgress(false);
        // Both the picker selection and the active key must point back at the fixture.
        Require(ReferenceEquals(viewModel.SelectedRasterBrushLibraryEntry, fixtureEntry)
                && viewModel.ActiveRasterBrushSelectionKey == beforeKey,
            "A manual scalar edit did not return to the active brush when canceling its queued replacement.");
        Require(NearlyEqual(viewModel.RasterBrushSizePx, manualSize),
            "The queued preset replaced the manual scalar when the stroke ended.");
        Require(!string.Equals(viewModel.ActiveRasterBrushName, deferredPreset.Name, StringComparison.Ordinal),
            "The canceled queued preset still activated when the stroke ended.");
        // The status must mention personal settings both before and after the stroke ends, and
        // must not contain any queued-preset wording.
        Require(manualStatus.Contains("personal settings", StringComparison.OrdinalIgnoreCase) &&
                !manualStatus.Contains("will activate", StringComparison.OrdinalIgnoreCase) &&
                !manualStatus.Contains("after the current stroke", StringComparison.OrdinalIgnoreCase) &&
                viewModel.RasterBrushLibraryStatus.Contains("personal settings", StringComparison.OrdinalIgnoreCase) &&
                !viewModel.RasterBrushLibraryStatus.Contains("will activate", StringComparison.OrdinalIgnoreCase),
            "A manual scalar edit left stale queued-preset status visible.");
        report.QueuedPresetCanceledByManualEdit = true;
        viewModel.SelectedRasterBrushLibraryEntry = fixtureEntry;
        // Resetting discards the manual size of 21, so RequireAppliedSettings sees the authored
        // width of 18 again.
        viewModel.ResetRasterBrushSettings();
        RequireAppliedSettings(viewModel, fixtureEntry, "restoring the fixture after queued-preset cancellation");
    }

    /// <summary>
    /// Sets a custom size of 25 on the active fixture, checks that the brush identity is kept,
    /// refreshes the library, and checks that the size stays 25 while the other five scalars stay
    /// at their earlier values. On success it records the size in the report for the persistence
    /// checks.
    /// </summary>
    private static void VerifyManualCustomizationRefresh(
        MainViewModel viewModel,
        PurchasedBrushRasterSmokeReport report)
    {
        const double customSize = 25.0;
        var activeColor = viewModel.RasterBrushColorArgb;
        var activeOpacity = viewModel.RasterBrushOpacity;
        var activeHardness = viewModel.RasterBrushHardness;
        var activeFlow = viewModel.RasterBrushFlow;
        var activeSmoothing = viewModel.RasterBrushSmoothing;

        // A manual edit must not clear the selected entry or the key, because personal settings
        // are stored under that key.
        viewModel.RasterBrushSizePx = customSize;
        Require(viewModel.SelectedRasterBrushLibraryEntry is not null &&
                !string.IsNullOrEmpty(viewModel.ActiveRasterBrushSelectionKey) &&
                viewModel.ActiveRasterBrushName == FixtureName,
            "Manually changing raster brush size did not retain the brush identity for personal settings.");
        report.ManualCustomizationRetainedIdentity = true;

        WaitForTask(viewModel.RefreshRasterBrushLibraryAsync(report.FixtureDirectory),
            TimeSpan.FromSeconds(20), "brush refresh after manual customization");
        Require(viewModel.SelectedRasterBrushLibraryEntry is not null &&
                !string.IsNullOrEmpty(viewModel.ActiveRasterBrushSelectionKey) &&
                viewModel.ActiveRasterBrushName == FixtureName,
            "Refreshing after manual customization lost its selected brush.");
        // A refresh that reapplied the preset would put width 18 back, so this check tells
        // preserved settings apart from reapplied ones.
        Require(NearlyEqual(viewModel.RasterBrushSizePx, customSize) &&
                viewModel.RasterBrushColorArgb == activeColor &&
                NearlyEqual(viewModel.RasterBrushOpacity, activeOpacity) &&
                NearlyEqual(viewModel.RasterBrushHardness, activeHardness) &&
                NearlyEqual(viewModel.RasterBrushFlow, activeFlow) &&
                NearlyEqual(viewModel.RasterBrushSmoothing, activeSmoothing),
            "Refreshing after manual customization reapplied old preset scalars.");
        report.ManualCustomizedSizePx = customSize;
        report.ManualCustomizationRefreshPreserved = true;
    }

    /// <summary>
    /// Reads the shared profile after the editing view model has been disposed. It expects the
    /// opaque fixture colour, the custom size and the authored opacity, hardness, flow and
    /// smoothing.
    /// </summary>
    private static void RequirePersistedCustomPreferences(double customSize)
    {
        var prefs = UserPreferencesService.Current;
        Require(!string.IsNullOrEmpty(prefs.RasterBrushSelectionKey),
            "Disposing during raster edit did not persist the customized brush key.");
        Require(prefs.RasterBrushColorArgb == ExpectedEditorArgb
                && NearlyEqual(prefs.RasterBrushSizePx, customSize)
                && NearlyEqual(prefs.RasterBrushOpacity, FixtureOpacity)
                && NearlyEqual(prefs.RasterBrushHardness, FixtureHardness)
                && NearlyEqual(prefs.RasterBrushFlow, FixtureFlow)
                && NearlyEqual(prefs.RasterBrushSmoothing, FixtureSmoothing),
            "Disposing during raster edit did not persist every custom brush scalar.");
    }

    /// <summary>
    /// Checks the live view model against the same values RequirePersistedCustomPreferences expects
    /// on disk: size customSize, and every other scalar authored.
    /// </summary>
    private static void RequireCustomBrushSettings(
        MainViewModel viewModel,
        double customSize,
        string stage)
    {
        Require(viewModel.SelectedRasterBrushLibraryEntry is not null &&
                !string.IsNullOrEmpty(viewModel.ActiveRasterBrushSelectionKey),
            "The customized brush identity was not retained after " + stage + ".");
        Require(viewModel.RasterBrushColorArgb == ExpectedEditorArgb
                && NearlyEqual(viewModel.RasterBrushSizePx, customSize)
                && NearlyEqual(viewModel.RasterBrushOpacity, FixtureOpacity)
                && NearlyEqual(viewModel.RasterBrushHardness, FixtureHardness)
                && NearlyEqual(viewModel.RasterBrushFlow, FixtureFlow)
                && NearlyEqual(viewModel.RasterBrushSmoothing, FixtureSmoothing),
            "The complete custom scalar set was not retained after " + stage + ".");
    }

    /// <summary>
    /// Paints one diagonal segment on the fixture layer, commits it as a stroke, and checks the
    /// changed pixel count, the hash and the content version. It then checks that undo restores the
    /// exact earlier bytes and redo the exact later bytes.
    /// </summary>
    private static void VerifyPaintingAndHistory(
        MainViewModel viewModel,
        ImageItemViewModel item,
        RasterDocumentViewModel document,
        RasterLayerViewModel layer,
        PurchasedBrushRasterSmokeReport report)
    {
        // This copy is the pre-stroke state handed to CommitRasterStroke and later compared after
        // undo.
        var before = layer.CopyPixels();
        var contentVersionBefore = item.RasterContentVersion;
        // Scales the colour's alpha by the brush opacity and clamps the result to 1–255. With the
        // opaque fixture colour and opacity 0.42: 255/255 × 0.42 × 255 = 107.1, which rounds to
        // 107 (0x6B), giving paint colour 0x6B2FAD68.
        var visualAlpha = (byte)Math.Clamp(
            Math.Round((viewModel.RasterBrushColorArgb >> 24 & 0xFF) / 255d * viewModel.RasterBrushOpacity * 255),
            1,
            255);
        var paintArgb = ((uint)visualAlpha << 24) | (viewModel.RasterBrushColorArgb & 0x00FFFFFFu);
        // Runs from (16, 76) to (80, 20) on the 96 px canvas, so a stroke of width 18 crosses well
        // over the 100-pixel minimum.
        var painted = document.PaintSegment(
            new Point(16, CanvasHeight - 20),
            new Point(80, 20),
            viewModel.RasterBrushSizePx,
            paintArgb,
            eraser: false,
            viewModel.RasterBrushHardness,
            viewModel.RasterBrushFlow,
            null,
            CollisionFlow);
        Require(painted, "The selected installed brush did not paint any raster pixels.");

        // beforeDirty false is passed with the pre-stroke pixels, so undo has an exact snapshot to
        // return to.
        viewModel.CommitRasterStroke(layer.Id, before, beforeDirty: false);
        var after = layer.CopyPixels();
        // Counts whole pixels, where any differing byte in a 4-byte pixel counts once.
        report.ChangedPixelCount = CountChangedPixels(before, after);
        report.BeforePaintSha256 = Hash(before);
        report.AfterPaintSha256 = Hash(after);
        report.EffectivePaintArgb = $"#{paintArgb:X8}";
        // A content version greater than before shows the commit was registered, apart from any
        // pixel change.
        report.PaintCommitted = item.RasterContentVersion > contentVersionBefore;
        Require(report.ChangedPixelCount >= 100,
            $"The selected installed brush changed only {report.ChangedPixelCount} pixels.");
        Require(report.BeforePaintSha256 != report.AfterPaintSha256,
            "The raster layer hash did not change after painting.");
        Require(report.PaintCommitted,
            "The painted stroke did not commit a raster content change.");

        // The && short-circuits, so a failed undo skips the pixel comparison. Redo is compared
        // with after, the post-commit copy.
        report.UndoRestored = viewModel.UndoRasterEdit()
            && document.CaptureLayerPixels(layer.Id).AsSpan().SequenceEqual(before);
        Require(report.UndoRestored, "Raster undo did not restore the pixels from before the installed-brush stroke.");
        report.RedoRestored = viewModel.RedoRasterEdit()
            && document.CaptureLayerPixels(layer.Id).AsSpan().SequenceEqual(after);
        Require(report.RedoRestored, "Raster redo did not restore the installed-brush stroke.");
    }

    /// <summary>
    /// Adds the PNG as a board image and attaches a single-layer raster document to it, so raster
    /// edit entry opens this document. It returns all three objects, so the paint test can reach
    /// the layer directly.
    /// </summary>
    private static (ImageItemViewModel Item, RasterDocumentViewModel Document, RasterLayerViewModel Layer) AddEditableFixture(
        MainViewModel viewModel,
        string imagePath)
    {
        // A zeroed 96×96×4 = 36,864-byte buffer is a fully transparent layer, so any painted pixel
        // counts as changed.
        var layer = new RasterLayerViewModel(
            Guid.NewGuid(),
            "Purchased brush paint",
            CanvasWidth,
            CanvasHeight,
            new byte[CanvasWidth * CanvasHeight * 4]);
        var document = new RasterDocumentViewModel(
            CanvasWidth,
            CanvasHeight,
            [layer],
            sourceDisplayName: "purchased-brush-fixture.png",
            originalImagePath: imagePath);
        // Positioned at the board origin. The item is the board's only image, because each caller
        // cleared the board first.
        var item = viewModel.AddImage(imagePath, new(0, 0));
        item.Name = "Purchased brush raster fixture";
        item.RasterDocument = document;
        return (item, document, layer);
    }

    /// <summary>
    /// Writes a schema-1 preset as indented JSON. The anonymous object's property names are the
    /// keys in the file. The preset id is always FixturePresetId, whatever name or file is passed,
    /// which is what creates the deliberate id collision.
    /// </summary>
    private static string WriteBrushFixture(string directory, string fileName, string name,
        uint color, double width, double opacity, double hardness, double flow,
        double smoothing)
    {
        var filePath = Path.Combine(directory, fileName);
        // The default serializer options keep the anonymous member names as written, so these
        // camelCase names appear exactly as the file keys.
        var json = JsonSerializer.Serialize(new
        {
            schemaVersion = 1,
            presetId = FixturePresetId,
            name,
            description = "Acquired raster brush smoke fixture.",
            tags = new[] { "brush", "store", "owned", "scatter" },
            colorArgb = color,
            widthPx = width,
            opacity,
            hardness,
            flow,
            smoothing,
            pressureSize = false
        }, new JsonSerializerOptions { WriteIndented = true });
        // UTF-8 without a byte-order mark, so the file starts directly with the JSON text.
        File.WriteAllText(filePath, json, new UTF8Encoding(false));
        return filePath;
    }

    /// <summary>
    /// Writes a PNG of one solid colour and returns its full path. Bytes are in BGRA order to match
    /// Bgra32. For example, 0xff000000 becomes 00, 00, 00, FF for each pixel.
    /// </summary>
    private static string WritePng(string directory, string fileName, int width, int height, uint argb)
    {
        var fullPath = Path.Combine(directory, fileName);
        // The checked arithmetic throws on sizes whose byte count would overflow int.
        var stride = checked(width * 4);
        var pixels = new byte[checked(stride * height)];
        var a = (byte)(argb >> 24);
        var r = (byte)(argb >> 16);
        var g = (byte)(argb >> 8);
        var b = (byte)argb;
        for (var index = 0; index < pixels.Length; index += 4)
        {
            pixels[index] = b;
            pixels[index + 1] = g;
            pixels[index + 2] = r;
            pixels[index + 3] = a;
        }

        // The DPI of 96 makes the image's device-independent size equal its pixel size.
        var bitmap = BitmapSource.Create(width, height, 96, 96,
            System.Windows.Media.PixelFormats.Bgra32, null, pixels, stride);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        using var stream = new FileStream(fullPath, FileMode.Create, FileAccess.Write, FileShare.Read);
        encoder.Save(stream);
        return fullPath;
    }

    /// <summary>
    /// Encodes any bitmap source as a single-frame PNG and overwrites any existing file.
    /// </summary>
    private static void SavePng(BitmapSource bitmap, string path)
    {
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        using var stream = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.Read);
        encoder.Save(stream);
    }

    /// <summary>
    /// Walks the visual tree depth-first and lazily, yielding every descendant of type T. It only
    /// sees elements that exist in the visual tree, so callers lay out or show the host first.
    /// </summary>
    private static IEnumerable<T> Descendants<T>(DependencyObject root) where T : DependencyObject
    {
        for (var index = 0; index < VisualTreeHelper.GetChildrenCount(root); index++)
        {
            var child = VisualTreeHelper.GetChild(root, index);
            // A match is yielded before its own children are searched, so results come in
            // pre-order.
            if (child is T typed) yield return typed;
            foreach (var descendant in Descendants<T>(child)) yield return descendant;
        }
    }

    /// <summary>
    /// Counts pixels, not bytes, that differ between two equal-length BGRA buffers. Mismatched
    /// lengths fail through Require.
    /// </summary>
    private static int CountChangedPixels(byte[] before, byte[] after)
    {
        Require(before.Length == after.Length, "Raster history buffers did not have matching lengths.");
        var changed = 0;
        // Assumes a length that is a multiple of 4, as every layer buffer here is.
        for (var index = 0; index < before.Length; index += 4)
        {
            if (!before.AsSpan(index, 4).SequenceEqual(after.AsSpan(index, 4)))
            {
                changed++;
            }
        }

        return changed;
    }

    /// <summary>
    /// Lowercase hex SHA-256, the same form used for the report's hash fields.
    /// </summary>
    private static string Hash(byte[] bytes) =>
        Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();

    /// <summary>
    /// An absolute tolerance of 1e-7, tight enough that only round-trip noise passes.
    /// </summary>
    private static bool NearlyEqual(double left, double right) =>
        Math.Abs(left - right) <= 0.0000001;

    /// <summary>
    /// Waits for a task while pumping the current dispatcher in 20 ms slices, so continuations
    /// posted back to this UI thread can run. A plain blocking wait could stall them. It throws
    /// TimeoutException when the deadline passes and rethrows the task's own exception when the
    /// task faulted.
    /// </summary>
    private static void WaitForTask(Task task, TimeSpan timeout, string description)
    {
        var deadline = DateTime.UtcNow + timeout;
        // The deadline is checked only between pump slices, so a timeout can overshoot by about
        // one 20 ms slice.
        while (!task.IsCompleted)
        {
            if (DateTime.UtcNow >= deadline)
            {
                throw new TimeoutException("Timed out waiting for " + description + ".");
            }

            PumpDispatcher(TimeSpan.FromMilliseconds(20));
        }

        // Propagate task faults through the normal smoke failure path.
        task.GetAwaiter().GetResult();
    }

    /// <summary>
    /// Typed overload. It reuses the pumping wait, then reads the result, which is already complete
    /// by then.
    /// </summary>
    private static T WaitForTask<T>(Task<T> task, TimeSpan timeout, string description)
    {
        WaitForTask((Task)task, timeout, description);
        return task.GetAwaiter().GetResult();
    }

    /// <summary>
    /// Runs a nested dispatcher loop until a one-shot Background-priority timer fires, so
    /// higher-priority work such as layout, rendering and binding is processed during the interval.
    /// </summary>
    private static void PumpDispatcher(TimeSpan interval)
    {
        var frame = new DispatcherFrame();
        var timer = new DispatcherTimer(DispatcherPriority.Background, Dispatcher.CurrentDispatcher)
        {
            Interval = interval
        };
        // The timer stops itself on its first tick, so the frame exits exactly once.
        timer.Tick += (_, _) =>
        {
            timer.Stop();
            frame.Continue = false;
        };
        timer.Start();
        // Blocks here, while still processing dispatcher messages, until the tick sets Continue to
        // false.
        Dispatcher.PushFrame(frame);
    }

    /// <summary>
    /// Writes the full report as JSON and a short text summary next to it. On success the summary
    /// has one line per stage group. On failure it has one line per recorded failure message.
    /// </summary>
    private static void WriteReports(PurchasedBrushRasterSmokeReport report)
    {
        File.WriteAllText(report.ReportPath,
            JsonSerializer.Serialize(report, new JsonSerializerOptions { WriteIndented = true }),
            new UTF8Encoding(false));
        var text = report.Passed
            ? string.Join(Environment.NewLine,
                "PURCHASED BRUSH RASTER SMOKE PASSED",
                "fixture=" + report.FixturePath,
                $"discovery={report.DiscoveredBrushCount} brushes ({report.InstalledBrushCount} installed, {report.BuiltInBrushCount} built in)",
                $"selection={report.ActiveSelectionKey} ({report.ActiveBrushName})",
                $"schema={report.SchemaVersion}; hardness={report.ParsedHardness:0.##}; flow={report.ParsedFlow:0.##}",
                $"duplicate-id={report.DuplicatePresetIdEntryCount}; distinct={report.DuplicateEntriesMappedDistinctly}; refresh={report.DuplicateSecondRefreshRetained}; reload={report.DuplicateSecondReloadRetained}",
                $"picker={report.ToolDetailsPickerVisible}; capture={report.ToolDetailsCapturePath}",
                $"deferred={report.DeferredPresetName}; held={report.DeferredPresetHeldDuringStroke}; applied={report.DeferredPresetAppliedAfterStroke}",
                $"queued-cancelled={report.QueuedPresetCanceledByManualEdit}",
                $"custom={report.ManualCustomizationRetainedIdentity}; refresh-preserved={report.ManualCustomizationRefreshPreserved}; dispose-persisted={report.ManualCustomizationDisposePersisted}; reload-preserved={report.ManualCustomizationReloadPreserved}",
                $"paint={report.ChangedPixelCount} changed pixels; undo={report.UndoRestored}; redo={report.RedoRestored}",
                $"reentry={report.ReentryReapplied}; reload={report.ReloadReapplied}")
            : string.Join(Environment.NewLine,
                "PURCHASED BRUSH RASTER SMOKE FAILED",
                report.Failures.Select(failure => "failure=" + failure));
        File.WriteAllText(report.SummaryPath, text + Environment.NewLine,
            new UTF8Encoding(false));
    }

    /// <summary>
    /// The single assertion helper. InvalidDataException carries the message that becomes the
    /// report's failure entry and the console output.
    /// </summary>
    private static void Require(bool condition, string message)
    {
        if (!condition)
        {
            throw new InvalidDataException(message);
        }
    }
    /// <summary>
    /// Tests brush dynamics without any view model. Painting one segment must give the same pixels
    /// as painting it in 40 short pieces, and a 45° rotated tip must reach past its unrotated
    /// square. When the pack and origin switches are present, it also loads and paints every
    /// delivered preset and runs the settings, scratchpad, pressure, board and catalogue probes.
    /// The checks list is written to brush-dynamics-checks.json.
    /// </summary>
    private static void VerifyBrushDynamicsAndPack(string[] args, string output)
    {
        var checks = new List<string>();
        // Two separate instances with the same arguments and the same seed (123), so each stroke
        // starts from the same random sequence.
        var a = new RasterBrushDynamics(.5, 80, .4, true, false, true, 123);
        var b = new RasterBrushDynamics(.5, 80, .4, true, false, true, 123);
        var one = NewDocument();
        one.PaintSegment(new Point(60, 130), new Point(260, 130), 20, 0xb0000000, false, .8, 1, null, .5, dynamics: a);
        var many = NewDocument();
        // x runs over 60, 65, ..., 255, which is 40 five-pixel segments covering 60–260.
        // includeStart is true only for the first, so shared endpoints are not stamped twice.
        for (var x = 60; x < 260; x += 5) many.PaintSegment(new Point(x, 130), new Point(x + 5, 130), 20, 0xb0000000, false, .8, 1, null, .5, includeStart: x == 60, dynamics: b);
        // An exact byte match means scatter, rotation and size randomness depend on distance along
        // the stroke, not on how many points were sent.
        Require(one.ActiveLayer.Pixels.AsSpan().SequenceEqual(many.ActiveLayer.Pixels), "Dynamic brush pixels depend on pointer packet density.");
        Require(CountAlpha(one.ActiveLayer.Pixels) > 500, "Scatter dynamics painted no substantial stroke.");
        checks.Add("Scatter/size/rotation random sequence and spacing are independent of input packet density.");

        // The 32×32 opaque square tip is written into the output directory and loaded as a mask. A
        // load failure reports its own error text.
        Require(RasterBrushTipMask.TryLoad(WritePng(output, "solid-square-tip.png", 32, 32, 0xff000000), out var square, out var tipError), tipError!);
        var rotated = NewDocument();
        // Start and end are the same point, so this stamps once at (100, 100) with size 60, the
        // square tip and 45° rotation.
        rotated.PaintSegment(new Point(100, 100), new Point(100, 100), 60, 0xff000000, false, .8, 1, square, .28, 45);
        // Alpha of the pixel at row 100, column 61 in the 320-wide document. An unrotated 60 px
        // square centred on 100 spans roughly 70–130, while the 45° diagonal reaches about 100 −
        // 30√2 ≈ 57.6, so only a rotated tip covers column 61.
        Require(rotated.ActiveLayer.Pixels[((100 * 320) + 61) * 4 + 3] > 0, "A rotated tip was clipped to its unrotated square.");
        checks.Add("Rotated alpha tips preserve their corner extent.");

        // Without --brush-pack-root the pack list is empty, and everything from the loop down to
        // the per-brush probes is skipped.
        var packIndex = Array.FindIndex(args, value => value == "--brush-pack-root");
        var deliveredPresets = packIndex >= 0 && packIndex + 1 < args.Length
            ? Directory.GetFiles(Path.GetFullPath(args[packIndex + 1]), "*.inrefbrush", SearchOption.AllDirectories)
            : Array.Empty<string>();
        if (packIndex >= 0)
        {
            // When the switch is given, exactly ten preset files must be found anywhere below the
            // pack root.
            Require(deliveredPresets.Length == 10, "The delivered pack must contain exactly ten native brushes.");
        }

        var loaded = new List<(string Path, LocalAssetBrushPreset Preset)>();
        foreach (var preset in deliveredPresets)
        {
            // Each file must parse, and its tip must load as a mask. The file path is prefixed to
            // the failure reason.
            Require(LocalAssetBrushFile.TryRead(preset, out var info, out var reason), preset + ": " + reason);
            Require(RasterBrushTipMask.TryLoad(info!.Preset.TipSourcePath, out var tip, out reason) && tip is not null, preset + ": " + reason);
            var document = NewDocument();
            var p = info.Preset;
            // Seed 99 keeps each preset's stroke reproducible between runs.
            var dynamics = new RasterBrushDynamics(p.Scatter, p.AngleJitterDegrees, p.SizeJitter, p.FollowStroke, p.PressureSize, p.PressureOpacity, 99);
            // The paint colour is black with alpha round(opacity × 255). For opacity 1.0 that
            // gives 0xFF000000.
            document.PaintSegment(new Point(60, 130), new Point(260, 130), p.WidthPx,
                unchecked((uint)Math.Round(p.Opacity * 255) << 24), false, p.Hardness, p.Flow, tip, p.Spacing, p.AngleDegrees, dynamics: dynamics);
            Require(CountAlpha(document.ActiveLayer.Pixels) > 50, p.Name + " produced an empty stroke.");
            // One PNG per preset id in the output folder, which doubles as visual evidence.
            SavePng(document.CompositeBitmap, Path.Combine(output, "stroke-" + p.PresetId + ".png"));
            loaded.Add((preset, p));
        }
        checks.Add($"{loaded.Count} exact packaged manifests and high-resolution alpha tips loaded and painted.");

        // Non-empty only when the pack switch was given, and then the count is exactly ten, so
        // VerifyPerBrushSettings can safely read the second entry.
        if (loaded.Count > 0)
        {
            VerifyPerBrushSettings(loaded, checks);
            VerifyBrushScratchpad(loaded[0].Preset, output, checks);
            VerifyPressureBehavior(loaded[0], checks);
            VerifyBoardBrushDynamics(loaded[0].Preset, output, checks);
        }

        // Prove the live website tester against its real origin when the smoke
        // is driven by a browser-backed runner. Normal startup remains unaffected.
        var originIndex = Array.FindIndex(args, value => value == "--brush-store-origin");
        // The remote catalogue probe runs only when the origin argument and its value are both
        // present. Otherwise it is skipped without a failure.
        if (originIndex >= 0 && originIndex + 1 < args.Length)
        {
            VerifyPublicBrushPreview(new Uri(args[originIndex + 1]), output, checks);
        }
        File.WriteAllText(Path.Combine(output, "brush-dynamics-checks.json"),
            JsonSerializer.Serialize(new { checks = true, brushes = loaded.Select(x => x.Preset.Name), results = checks }, new JsonSerializerOptions { WriteIndented = true }));
    }

    /// <summary>
    /// Customizes the first preset, switches to the second and back, then reinitializes preferences
    /// and reopens. It checks that customizations stay scoped to their own brush, survive the
    /// reload and are undone by reset.
    /// </summary>
    private static void VerifyPerBrushSettings(
        List<(string Path, LocalAssetBrushPreset Preset)> presets,
        List<string> checks)
    {
        var first = presets[0];
        var second = presets[1];
        // Positional arguments matching the named ones used elsewhere: startup recovery suppressed
        // and an initial board created.
        using (var vm = new MainViewModel(true, true))
        {
            vm.InitializeRasterBrushSettingsForEdit();
            vm.ApplyRasterBrushPreset(first.Preset, "smoke", "first", first.Path, persistSelection: true);
            // Sets every dynamic scalar and switch to values that RequireCustomizedDynamics checks
            // for exactly.
            vm.RasterBrushScatter = 1.2;
            vm.RasterBrushAngle = 72;
            vm.RasterBrushAngleJitter = 91;
            vm.RasterBrushSizeJitter = .45;
            vm.RasterBrushFollowStroke = true;
            vm.RasterBrushPressureSize = true;
            vm.RasterBrushPressureOpacity = false;
            vm.RasterBrushSpacing = .37;
            vm.RasterBrushFlow = .43;
            // Applying the second preset must show its own authored scatter, not the 1.2 just set
            // on the first.
            vm.ApplyRasterBrushPreset(second.Preset, "smoke", "second", second.Path, persistSelection: true);
            Require(NearlyEqual(vm.RasterBrushScatter, second.Preset.Scatter), "Settings leaked to another brush.");
            // Returning to the first preset must bring back all nine customized values.
            vm.ApplyRasterBrushPreset(first.Preset, "smoke", "first", first.Path, persistSelection: true);
            RequireCustomizedDynamics(vm);
        }
        // Reload preferences to prove the stable key scopes values on disk.
        UserPreferencesService.Initialize();
        // After Initialize reloads the preferences, a new view model must still find the first
        // preset's customization under the same key.
        using (var reopened = new MainViewModel(true, true))
        {
            reopened.InitializeRasterBrushSettingsForEdit();
            reopened.ApplyRasterBrushPreset(first.Preset, "smoke", "first", first.Path, persistSelection: true);
            RequireCustomizedDynamics(reopened);
            // Reset must restore authored scatter, angle jitter, flow and pressure-opacity values
            // for the first preset.
            reopened.ResetRasterBrushSettings();
            Require(NearlyEqual(reopened.RasterBrushScatter, first.Preset.Scatter) &&
                    NearlyEqual(reopened.RasterBrushAngleJitter, first.Preset.AngleJitterDegrees) &&
                    NearlyEqual(reopened.RasterBrushFlow, first.Preset.Flow) &&
                    reopened.RasterBrushPressureOpacity == first.Preset.PressureOpacity,
                "Reset did not restore authored brush settings.");
        }
        checks.Add("Per-brush behaviour survives switching and a disk preferences reload; reset restores authored values.");
    }

    /// <summary>
    /// Asserts the exact customization that VerifyPerBrushSettings applied: six scalars plus
    /// follow-stroke on, pressure-size on and pressure-opacity off.
    /// </summary>
    private static void RequireCustomizedDynamics(MainViewModel vm) =>
        Require(NearlyEqual(vm.RasterBrushScatter, 1.2) &&
                NearlyEqual(vm.RasterBrushAngle, 72) &&
                NearlyEqual(vm.RasterBrushAngleJitter, 91) &&
                NearlyEqual(vm.RasterBrushSizeJitter, .45) &&
                NearlyEqual(vm.RasterBrushSpacing, .37) &&
                NearlyEqual(vm.RasterBrushFlow, .43) &&
                vm.RasterBrushFollowStroke && vm.RasterBrushPressureSize && !vm.RasterBrushPressureOpacity,
            "Saved scatter, rotation, jitter, spacing, flow or pressure switches did not round-trip.");

    /// <summary>
    /// Hosts the brush preview control in an off-screen window, paints through its private surface
    /// methods, and checks its Save, Reset and Clear buttons against the settings stored for the
    /// preset's key. A capture of the laid-out control is written to the output folder.
    /// </summary>
    private static void VerifyBrushScratchpad(LocalAssetBrushPreset preset, string output,
        List<string> checks)
    {
        // The preview is disposed when the method ends, after the window has been closed in the
        // finally block.
        using var preview = new AssetLibraryBrushPreview(preset);
        var host = new Border { Width = 520, Height = 570, Padding = new Thickness(12), Child = preview };
        host.SetResourceReference(Border.BackgroundProperty, "Brush.PanelBg");
        // Placed far off-screen and not activated, so showing it realizes the visual tree without
        // a visible or focused window.
        var window = new Window
        {
            Content = host,
            Width = 540,
            Height = 610,
            Left = -20_000,
            Top = -20_000,
            ShowActivated = false,
            ShowInTaskbar = false,
            WindowStyle = WindowStyle.None
        };
        // Explicit shutdown mode keeps the application from shutting down when this window closes.
        // The caller's mode is restored in the finally block.
        var shutdownMode = Application.Current.ShutdownMode;
        Application.Current.ShutdownMode = ShutdownMode.OnExplicitShutdown;
        try
        {
            window.Show();
            // Lets the shown window load and apply its templates before the explicit layout pass.
            PumpDispatcher(TimeSpan.FromMilliseconds(50));
            host.Measure(new Size(520, 570));
            host.Arrange(new Rect(0, 0, 520, 570));
            host.UpdateLayout();
            var surface = Descendants<AssetLibraryBrushSurface>(host).Single();
            var scatter = Descendants<EditorScrubBox>(host)
                .Single(control => AutomationProperties.GetAutomationId(control) == "AssetLibrary.Brush.Scatter");
            scatter.Value = .65;
            // The surface has no public painting API, so EnsureDocument, Paint and the _document
            // field are reached by reflection. A renamed member makes the null-forgiving access
            // throw here.
            var ensure = typeof(AssetLibraryBrushSurface).GetMethod("EnsureDocument",
                BindingFlags.Instance | BindingFlags.NonPublic)!;
            var paint = typeof(AssetLibraryBrushSurface).GetMethod("Paint",
                BindingFlags.Instance | BindingFlags.NonPublic)!;
            ensure.Invoke(surface, null);
            // Paints a single segment from (35, 100) to (420, 120). The two trailing arguments are
            // passed straight to the private method.
            paint.Invoke(surface, [new Point(35, 100), new Point(420, 120), 1.0, true]);
            var document = (RasterDocumentViewModel)typeof(AssetLibraryBrushSurface)
                .GetField("_document", BindingFlags.Instance | BindingFlags.NonPublic)!
                .GetValue(surface)!;
            Require(CountAlpha(document.ActiveLayer.Pixels) > 100 && document.PixelWidth <= 1024,
                "The live scratchpad did not paint bounded raster pixels with edited settings.");
            // Save must store the edited scatter of 0.65 under the preset's settings key.
            Click("AssetLibrary.Brush.Save");
            Require(NearlyEqual(LocalAssetBrushSettings.Restore(preset,
                    LocalAssetBrushSettings.Key(preset)).Scatter, .65),
                "The scratchpad Save control did not persist the edited brush settings.");
            PumpDispatcher(TimeSpan.FromMilliseconds(40));
            host.UpdateLayout();
            var capture = new RenderTargetBitmap(520, 570, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
            capture.Render(host);
            SavePng(capture, Path.Combine(output, "monochrome-brush-live-tester.png"));
            // Changing the control to 0.9 and saving preferences must leave the stored checkpoint
            // at 0.65 until Save is pressed again.
            scatter.Value = .9;
            UserPreferencesService.Save();
            Require(NearlyEqual(LocalAssetBrushSettings.Restore(preset,
                    LocalAssetBrushSettings.Key(preset)).Scatter, .65),
                "Editing after Save mutated the saved checkpoint without pressing Save again.");
            // Reset must bring the stored scatter back to the preset's authored value.
            Click("AssetLibrary.Brush.Reset");
            Require(NearlyEqual(LocalAssetBrushSettings.Restore(preset,
                    LocalAssetBrushSettings.Key(preset)).Scatter, preset.Scatter),
                "The scratchpad Reset control did not restore authored settings.");
            // Clear must drop the private document and release any mouse capture.
            Click("AssetLibrary.Brush.Clear");
            Require(typeof(AssetLibraryBrushSurface).GetField("_document", BindingFlags.Instance |
                        BindingFlags.NonPublic)!.GetValue(surface) is null && !surface.IsMouseCaptured,
                "The scratchpad Clear control retained document pixels or capture.");
            checks.Add("Live scratchpad paints through the native raster engine; editable controls, save, reset and clear passed.");
        }
        finally
        {
            // Closed in finally, so a failed check does not leave the off-screen window open.
            window.Close();
            Application.Current.ShutdownMode = shutdownMode;
        }

        // Presses a button by raising its Click routed event directly, which runs the same
        // handlers and command path that a mouse click would.
        void Click(string id)
        {
            var button = Descendants<Button>(host).Single(control => AutomationProperties.GetAutomationId(control) == id);
            button.RaiseEvent(new System.Windows.RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent, button));
        }
    }

    /// <summary>
    /// Browses the remote store's catalogue without an account for the "Monochrome" search. It
    /// expects ten brush entries, each with a remote tip URL and no local file, loads each tip, and
    /// checks that the never-acquired folder received no files.
    /// </summary>
    private static void VerifyPublicBrushPreview(Uri origin, string output,
        List<string> checks)
    {
        var cacheRoot = Path.Combine(output, "public-preview-cache");
        var neverAcquiredRoot = Path.Combine(output, "never-acquired");
        // The credential callback returns false with an empty value, so the provider browses
        // anonymously. All four boolean callbacks return false.
        using var provider = new InRefWebAssetStoreProvider(
            origin, cacheRoot, null, () => (false, string.Empty, "Anonymous preview regression"),
            null, null, 150, neverAcquiredRoot, null,
            () => false, () => false, () => false, () => false);
        // Allows 35 seconds for the network request. A timeout fails the run through the normal
        // exception path.
        var page = WaitForTask(
            provider.BrowseLibraryEntriesPageAsync(new AssetStoreCatalogQuery
            {
                Kind = LocalAssetLibraryContentKind.Brush,
                SearchText = "Monochrome",
                Limit = 100
            }),
            TimeSpan.FromSeconds(35),
            "anonymous live brush catalogue");
        var brushes = page.Entries.Where(entry => entry.Kind == LocalAssetLibraryContentKind.Brush).ToArray();
        // Exactly ten brush entries must come back. The page message is appended to help explain a
        // shortfall.
        Require(brushes.Length == 10, "Anonymous catalogue did not expose all ten Monochrome brushes: " + page.Message);
        foreach (var brush in brushes)
        {
            // A brush that is not installed must offer a remote tip URL and have no local file
            // path.
            Require(brush.BrushPreset?.RemoteTipUrl is { Length: > 0 } &&
                    string.IsNullOrEmpty(brush.FilePath),
                "Unacquired brush lacks public preview settings or unexpectedly has an original installed.");
            // Tips load one at a time, each with its own 25-second limit.
            var tip = WaitForTask(
                LocalAssetBrushPreviewTip.LoadAsync(brush.BrushPreset.RemoteTipUrl, CancellationToken.None),
                TimeSpan.FromSeconds(25), "public brush tip " + brush.Title);
            // Both dimensions must be at most 512 px.
            Require(tip is not null && tip.Width <= 512 && tip.Height <= 512,
                "Public tester did not load a reduced preview tip.");
        }
        // Passes when the folder was never created or holds no files at any depth.
        Require(!Directory.Exists(Path.Combine(output, "never-acquired")) ||
                !Directory.EnumerateFiles(Path.Combine(output, "never-acquired"), "*",
                    SearchOption.AllDirectories).Any(), "Anonymous testing installed an original brush.");
        checks.Add("Live website anonymous catalogue and reduced tip previews load for all ten unacquired brushes without an original download.");
    }

    /// <summary>
    /// Paints single stamps through the raster tool's private static Paint with all randomness
    /// zeroed and only pressure-size enabled. Coverage at pressure 0.2 must be under a quarter of
    /// coverage at full pressure, and with pressure-size switched off, pressure 0.2 must give
    /// exactly the full-pressure coverage.
    /// </summary>
    private static void VerifyPressureBehavior(
        (string Path, LocalAssetBrushPreset Preset) first,
        List<string> checks)
    {
        using var vm = new MainViewModel(true, true);
        vm.InitializeRasterBrushSettingsForEdit();
        vm.ApplyRasterBrushPreset(first.Preset, "smoke", "first", first.Path, persistSelection: false);
        // Size 100 with full opacity and flow makes coverage differences large and easy to
        // measure.
        vm.RasterBrushSizePx = 100;
        vm.RasterBrushOpacity = 1;
        vm.RasterBrushFlow = 1;
        vm.RasterBrushScatter = 0;
        vm.RasterBrushSizeJitter = 0;
        vm.RasterBrushAngleJitter = 0;
        vm.RasterBrushPressureOpacity = false;
        vm.RasterBrushPressureSize = true;
        // Reached by reflection because the tool's Paint is private and static.
        var paint = typeof(InRef.Tools.Raster.RasterPaintTool).GetMethod("Paint",
            BindingFlags.NonPublic | BindingFlags.Static)!;
        // Each call paints into a new document and resets the shared dynamics first, so every
        // stamp starts from the same state and only pressure differs.
        int PaintAt(double pressure)
        {
            var document = NewDocument();
            RasterBrushTipRuntimeState.For(vm).Dynamics.Reset();
            paint.Invoke(null, [vm, document, new Point(150, 130), new Point(150, 130), pressure,
                null, false, true, null]);
            return CountAlpha(document.ActiveLayer.Pixels);
        }
        // If the stamp diameter scales linearly with pressure, pressure 0.2 covers roughly 1/25 of
        // the full area, which is well below the required factor of 4.
        var small = PaintAt(.2);
        var large = PaintAt(1);
        Require(small > 0 && large > small * 4, "Pressure size did not change actual raster brush coverage.");
        vm.RasterBrushPressureSize = false;
        // Equality with the earlier full-pressure count shows that pressure no longer affects
        // coverage once pressure-size is off, even at pressure 0.2.
        Require(PaintAt(.2) == large, "Disabling pressure size/opacity still altered actual raster coverage.");
        vm.ResetRasterBrushSettings();
        checks.Add("Actual raster-tool pressure switches change size independently of opacity.");
    }

    /// <summary>
    /// Builds a board live stroke with the preset's tip, rotation and seeded dynamics, adds three
    /// samples, and commits it. It checks that a bitmap with a non-empty dirty region comes back,
    /// then saves that bitmap as a PNG.
    /// </summary>
    private static void VerifyBoardBrushDynamics(
        LocalAssetBrushPreset preset,
        string output,
        List<string> checks)
    {
        // Requires the first pack preset's tip to load. The loader's reason becomes the failure
        // message.
        Require(RasterBrushTipMask.TryLoad(preset.TipSourcePath, out var mask, out var reason), reason!);
        // Seed 42 fixes the random sequence, so the committed bitmap is reproducible.
        var stroke = new InRef.Tools.Raster.BoardBrushLiveStroke(1, 90, 0xff000000,
            null, 1, .8, 1, mask!, .25, 45,
            new RasterBrushDynamics(.6, 90, .2, true, false, true, 42));
        stroke.AddSample(new Point(100, 100), 1);
        stroke.AddSample(new Point(350, 100), 1);
        // The jump to (1400, 220) lies far beyond the first two samples, so the stroke's bitmap
        // must grow to include it.
        stroke.AddSample(new Point(1400, 220), 1);
        // The commit must produce a bitmap with a non-empty dirty rectangle, and the stroke must
        // report both paint and use of the asset tip.
        var bitmap = stroke.CreateCommitBitmap(out var dirty, out _);
        Require(bitmap is not null && !dirty.IsEmpty && stroke.HasPaint && stroke.UsesAssetTip,
            "Board brush dynamics did not survive bitmap growth and commit.");
        SavePng(bitmap!, Path.Combine(output, "monochrome-board-brush-commit.png"));
        checks.Add("Board brush alpha tip, scatter, rotation, jitter and bitmap growth produce a persistent raster stroke.");
    }

    /// <summary>
    /// A 320×260 document with no starting layers. Callers rely on ActiveLayer being present
    /// afterwards.
    /// </summary>
    private static RasterDocumentViewModel NewDocument() =>
        new(320, 260, Array.Empty<RasterLayerViewModel>());

    /// <summary>
    /// Counts pixels with nonzero alpha, reading every fourth byte of a BGRA buffer.
    /// </summary>
    private static int CountAlpha(byte[] pixels) =>
        Enumerable.Range(0, pixels.Length / 4).Count(index => pixels[index * 4 + 3] > 0);
}
