/*
 * Runs an end-to-end smoke check that Interactive board items survive a save, a reopen, an
 * in-memory copy and paste, and a second save and reopen, then checks that single edits produce
 * timer-driven collaboration patches. Run builds a shape parent with fourteen attached specimens
 * (seven styles, each off and on) and snapshots each one as a Specimen. Every later saved DTO or
 * restored board is compared against those snapshots. Waits pump the calling thread's WPF
 * dispatcher in short frames until a condition holds or a deadline passes. Any failed check
 * throws, and Run records it in a JSON report before rethrowing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using InRef.Models;
using InRef.Services;
using InRef.ViewModels;

namespace InRef.Systems.Diagnostics.Smoke;

internal static class InteractivePersistenceRegressionChecks
{
    /// <summary>
    /// Paste gives items new ids, so the pasted parent is found by this name instead; Native paste
    /// fails if more than one item carries it.
    /// </summary>
    private const string ParentName = "Interactive persistence parent";
    /// <summary>
    /// Data format key under which the copied data object must hold a nonblank native selection
    /// string, or the run fails.
    /// </summary>
    private const string SelectionFormat = "InRef.BoardSelection.v2";
    /// <summary>
    /// Deadline for package opens and pastes; the collaboration wait uses its own three-second
    /// limit.
    /// </summary>
    private static readonly TimeSpan OperationTimeout = TimeSpan.FromSeconds(15);

    /// <summary>
    /// Steps run in a fixed order: build and save, check the saved DTOs, reopen and compare, copy
    /// and paste into a second board, save and reopen that board, then check collaboration
    /// batching. Each step depends on state left by the one before it.
    /// </summary>
    internal static void Run(string outputDirectory)
    {
        Directory.CreateDirectory(outputDirectory);
        var reportPath = Path.Combine(outputDirectory, "interactive-persistence-report.json");
        var packagePath = Path.GetFullPath(Path.Combine(outputDirectory, "interactive-package-roundtrip.inref"));
        var pastePackagePath = Path.GetFullPath(Path.Combine(outputDirectory, "interactive-clipboard-roundtrip.inref"));
        // Saving and opening packages go through the app's own paths, so the recent-file list is
        // copied first and written back in the finally block; a null list comes back as an empty
        // one.
        var recentFiles = UserPreferencesService.Current.RecentFiles is null
            ? []
            : new List<string>(UserPreferencesService.Current.RecentFiles);

        try
        {
            using var viewModel = new MainViewModel(suppressStartupRecovery: true, createInitialBoard: true);
            // Clearing the initial board makes the later item counts exact: one parent plus the
            // specimens, with nothing else.
            viewModel.Board.Clear();
            viewModel.Board.Settings.AutoParentOnDrop = true;
            var parent = CreateParent(viewModel.Board);
            var specimens = CreateSpecimens(viewModel, parent);

            Require(viewModel.SaveToPath(packagePath, clearDirty: true), $"Interactive package save failed: {viewModel.StatusText}");
            Require(File.Exists(packagePath) && new FileInfo(packagePath).Length > 0, "SaveToPath did not produce a nonempty Interactive package.");
            ValidateSavedDocument(packagePath, parent.Id, specimens);

            // Expects fifteen items: fourteen specimens plus the parent.
            using var opened = OpenPackage(packagePath, specimens.Count + 1);
            ValidateRestoredBoard(opened.Board, parent.Id, specimens, "package reopen");
            Require(!opened.Board.IsDirty, "Opening the saved Interactive package marked it dirty.");

            // Every item, parent included, is selected so the copy carries the whole hierarchy
            // that paste must remap.
            SelectAll(opened.Board);
            var data = CopyWithoutChangingSystemClipboard(opened);
            var nativePayload = data.GetData(SelectionFormat) as string;
            Require(!string.IsNullOrWhiteSpace(nativePayload),
                "Production copy did not create the native relationship-preserving selection payload.");
            // The raw native payload is kept next to the report so a failed paste can be
            // inspected.
            File.WriteAllText(
                Path.Combine(outputDirectory, "interactive-native-clipboard.json"),
                nativePayload);

            // A separate view model with a cleared board receives the paste, so no pasted item can
            // be confused with a source item.
            using var target = new MainViewModel(suppressStartupRecovery: true, createInitialBoard: true);
            target.Board.Clear();
            // WaitForTask pumps the dispatcher while the async paste runs; the point only sets
            // where the pasted group lands.
            WaitForTask(
                target.PasteFromDataObjectAsync(data, new Point(2100, 1300)),
                "native Interactive paste");
            var pastedParent = target.Board.Items.SingleOrDefault(item => item.Name == ParentName)
                ?? throw new InvalidDataException("Native paste lost the selected parent.");
            // All fifteen source ids; no pasted item may reuse any of them.
            var sourceIds = specimens
                .Select(item => item.Id)
                .Append(parent.Id)
                .ToHashSet();
            Require(!sourceIds.Contains(pastedParent.Id),
                "Native paste reused the source parent's identity.");
            Require(target.Board.Items.Count == specimens.Count + 1,
                "Native paste did not create exactly one parent and all fourteen Interactive specimens.");
            foreach (var expected in specimens)
            {
                var specimen = target.Board.Items.SingleOrDefault(candidate => candidate.Name == expected.Name)
                    ?? throw new InvalidDataException($"Native paste lost {expected.Name}.");
                Require(!sourceIds.Contains(specimen.Id),
                    $"Native paste reused {expected.Name}'s source identity.");
                Require(
                    specimen.Kind == ImageItemViewModel.BoardObjectKind.Interactive &&
                    specimen.InteractiveStyle == expected.Style &&
                    specimen.InteractiveIsOn == expected.IsOn &&
                    specimen.ParentId == pastedParent.Id,
                    $"Native paste lost {expected.Name}'s kind, style, state, or remapped attachment.");
                // Only sizes are compared here, because paste moves the group to a new point and
                // positions differ from the source.
                Require(specimen.PixelWidth == expected.Width &&
                    specimen.PixelHeight == expected.Height,
                    $"Native paste changed {expected.Name}'s default dimensions.");
            }
            // The pasted items, with their new ids and positions, become the expected values for
            // the second save and reopen.
            var pastedSpecimens = target.Board.Items
                .Where(item => item.IsInteractive)
                .Select(Capture)
                .ToArray();

            Require(target.SaveToPath(pastePackagePath, clearDirty: true),
                $"Pasted Interactive package save failed: {target.StatusText}");
            using var pastedOpen = OpenPackage(pastePackagePath, pastedSpecimens.Length + 1);
            ValidateRestoredBoard(
                pastedOpen.Board,
                pastedParent.Id,
                pastedSpecimens,
                "pasted package reopen");
            ValidateLocalCollaborationBatching(outputDirectory);
            // The report fields are fixed literals; documentVersion 57 matches the version that
            // ValidateSavedDocument requires.
            WriteReport(reportPath, new
            {
                ok = true,
                documentVersion = 57,
                styleCount = 7,
                itemCount = specimens.Count,
                bothStates = true,
                packagePath,
                pastePackagePath,
                nativeClipboardFallback = false,
                clipboardRoute = "production copy with system writes suppressed, then production native paste",
                checkedRoutes = new[]
                {
                    "SaveToPath writes seven styles in both states with ordinary parent attachments",
                    "package DTOs preserve every style, state, identity, and parent reference",
                    "OpenBoardFromPath restores every style, state, attachment, position, and size",
                    "production native copy/paste preserves values and remaps the complete hierarchy",
                    "pasted Interactives survive a second SaveToPath and OpenBoardFromPath cycle",
                    "the copy payload is captured in memory without calling the Windows clipboard publisher",
                    "isolated state and style edits emit timer-driven local collaboration patches with production DTO fields"
                },
                items = specimens
            });
        }
        catch (Exception ex)
        {
            // The failure report holds the full exception text, and throw rethrows with the
            // original stack.
            WriteReport(reportPath, new { ok = false, error = ex.ToString() });
            throw;
        }
        finally
        {
            // Runs on success and on failure alike, so a failed run still restores the recent-file
            // list.
            UserPreferencesService.Current.RecentFiles = recentFiles;
            UserPreferencesService.Save();
        }
    }

    /// <summary>
    /// The parent is an ordinary Shape item sized 1400 by 640 at (80, 80), large enough to contain
    /// the specimen grid placed inside it.
    /// </summary>
    private static ImageItemViewModel CreateParent(BoardViewModel board)
    {
        var parent = new ImageItemViewModel(string.Empty, new FileStamp(0, 0), 1400, 640, false, false, false)
        {
            Kind = ImageItemViewModel.BoardObjectKind.Shape,
            Name = ParentName,
            X = 80,
            Y = 80,
            Z = board.NextZ()
        };
        board.Add(parent);
        return parent;
    }

    private static IReadOnlyList<Specimen> CreateSpecimens(MainViewModel viewModel, ImageItemViewModel parent)
    {
        // Every style except Gauge is used, and the seven-style check keeps the fixed-size grid
        // and the report's styleCount in step with the enum.
        var styles = Enum.GetValues<ImageItemViewModel.InteractiveStyleKind>()
            .Where(style => style != ImageItemViewModel.InteractiveStyleKind.Gauge)
            .ToArray();
        Require(styles.Length == 7, "The package regression requires exactly seven Interactive styles.");
        var specimens = new List<Specimen>(14);
        // Row 0 leaves specimens off and row 1 toggles them on; for example, column 3 of row 1 is
        // placed at (180 + 3×170, 220 + 260) = (690, 480).
        for (var row = 0; row < 2; row++)
        {
            for (var column = 0; column < styles.Length; column++)
            {
                var style = styles[column];
                // Placement has to be armed with the style before each commit, so every specimen
                // is one real placement.
                Require(viewModel.BeginInteractivePlacement(style), $"Could not arm {style} package placement.");
                var placed = viewModel.CommitBoardItemPlacement(
                        new Point(180 + column * 170, 220 + row * 260),
                        parent, null, false)
                    ?? throw new InvalidDataException($"Could not place {style} package specimen.");
                // Each name is unique for its style and state, for example "Persistence Checkbox
                // on", which lets paste checks find items by name.
                placed.Name = $"Persistence {style} {(row == 0 ? "off" : "on")}";
                if (row == 1)
                    Require(viewModel.ToggleInteractiveState(placed), $"Could not toggle {placed.Name}.");
                Require(placed.ParentId == parent.Id && placed.InteractiveIsOn == (row == 1),
                    $"Placement did not establish {placed.Name}'s attachment and state.");
                // Captured after any toggle, so the snapshot holds the final on/off state and the
                // placed geometry.
                specimens.Add(Capture(placed));
            }
        }
        return specimens;
    }

    /// <summary>
    /// Reads the package file through the project format loader, not through the open path, so DTO
    /// fields are checked apart from view model restore. Kind and style are compared as their
    /// stored int and byte values.
    /// </summary>
    private static void ValidateSavedDocument(
        string packagePath,
        Guid parentId,
        IReadOnlyList<Specimen> expected)
    {
        var document = InRefProjectFormat.Load(packagePath);
        Require(document.Version == 57,
            "SaveToPath did not write the current Interactive document version.");
        foreach (var specimen in expected)
        {
            var saved = document.Items.SingleOrDefault(item => item.Id == specimen.Id)
                ?? throw new InvalidDataException($"The saved package lost {specimen.Name}'s DTO.");
            Require(saved.Kind == (int)ImageItemViewModel.BoardObjectKind.Interactive &&
                saved.InteractiveStyle == (byte)specimen.Style &&
                saved.InteractiveIsOn == specimen.IsOn &&
                saved.ParentId == parentId,
                $"The saved package lost {specimen.Name}'s persisted Interactive fields.");
        }
        // Single throws if the parent DTO is missing, which also fails the run.
        var parent = document.Items.Single(item => item.Id == parentId);
        // The parent must keep both Interactive fields null, showing the fields were not written
        // to non-Interactive items.
        Require(parent.InteractiveStyle == null && parent.InteractiveIsOn == null,
            "Saving Interactives wrote boolean-control metadata onto their non-Interactive parent.");
    }

    /// <summary>
    /// Returns a view model that the caller must dispose; if the wait fails or times out, it is
    /// disposed here before the exception goes on.
    /// </summary>
    private static MainViewModel OpenPackage(string packagePath, int expectedCount)
    {
        var viewModel = new MainViewModel(suppressStartupRecovery: true, createInitialBoard: true);
        try
        {
            viewModel.OpenBoardFromPath(packagePath);
            var deadline = DateTime.UtcNow + OperationTimeout;
            // The open counts as finished only when the board reports this path (compared without
            // case, since the path is already full), holds the expected item count, and is not
            // dirty.
            while (!string.Equals(viewModel.Board.FilePath, packagePath, StringComparison.OrdinalIgnoreCase) ||
                   viewModel.Board.Items.Count != expectedCount ||
                   viewModel.Board.IsDirty)
            {
                if (DateTime.UtcNow >= deadline)
                    throw new TimeoutException(
                        $"Interactive package open did not finish: {viewModel.StatusText}; " +
                        $"items={viewModel.Board.Items.Count}.");
                PumpDispatcher();
            }
            return viewModel;
        }
        catch
        {
            viewModel.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Ids, names, kinds, styles, states and parent links must match exactly; position and scale
    /// are compared within Nearly's tolerance.
    /// </summary>
    private static void ValidateRestoredBoard(
        BoardViewModel board,
        Guid parentId,
        IReadOnlyList<Specimen> expected,
        string route)
    {
        Require(board.Items.Count == expected.Count + 1,
            $"{route} restored the wrong item count.");
        // The parent must come back under its original id, so a reopen that issues new ids fails
        // here.
        var restoredParent = board.FindItem(parentId);
        Require(restoredParent is not null &&
            restoredParent.Kind == ImageItemViewModel.BoardObjectKind.Shape &&
            restoredParent.Name == ParentName,
            $"{route} lost the original parent identity or kind.");
        foreach (var specimen in expected)
        {
            var item = board.FindItem(specimen.Id)
                ?? throw new InvalidDataException($"{route} lost {specimen.Name}.");
            Require(
                item.Kind == ImageItemViewModel.BoardObjectKind.Interactive &&
                item.InteractiveStyle == specimen.Style &&
                item.InteractiveIsOn == specimen.IsOn &&
                item.ParentId == parentId &&
                item.Name == specimen.Name,
                $"{route} changed {specimen.Name}'s kind, style, state, name, or attachment.");
            Require(item.PixelWidth == specimen.Width &&
                item.PixelHeight == specimen.Height &&
                Nearly(item.X, specimen.X) &&
                Nearly(item.Y, specimen.Y) &&
                Nearly(item.Scale, specimen.Scale),
                $"{route} changed {specimen.Name}'s geometry.");
        }
    }

    /// <summary>
    /// Copies through the production command while system clipboard writes are suppressed, then
    /// reads the retained data object from private fields by reflection.
    /// </summary>
    private static IDataObject CopyWithoutChangingSystemClipboard(MainViewModel source)
    {
        // The suppression scope lasts until this method returns, covering the copy and both field
        // reads.
        using var _ = ClipboardUtil.SuppressSystemWritesForDiagnostics();
        source.CopySelectionToClipboard();
        // A null sequence number is taken as the sign that the copy stored its data only in the
        // internal fallback.
        Require(GetPrivateField(source, "_internalClipboardSequenceNumber") is null,
            "The diagnostic copy did not use the internal clipboard fallback.");
        return GetPrivateField(source, "_internalClipboardData") as IDataObject
            ?? throw new InvalidDataException($"Production copy did not retain its native payload: {source.StatusText}");
    }

    /// <summary>
    /// Uses its own board with one Checkbox item and checks that a toggle, and then a style change,
    /// each reach the change tracker as exactly one patch.
    /// </summary>
    private static void ValidateLocalCollaborationBatching(string outputDirectory)
    {
        using var viewModel = new MainViewModel(suppressStartupRecovery: true, createInitialBoard: true);
        viewModel.Board.Clear();
        var item = viewModel.AddInteractiveAtWorld(new Point(200, 160), ImageItemViewModel.InteractiveStyleKind.Checkbox);
        viewModel.Board.IsDirty = false;

        var serialize = typeof(MainViewModel).GetMethod(
                "SerializeCollaborationItem",
                BindingFlags.Instance | BindingFlags.NonPublic)
            ?? throw new MissingMethodException(typeof(MainViewModel).FullName, "SerializeCollaborationItem");
        using var tracker = new CollaborationBoardChangeTracker(
            viewModel.Board,
            candidate => (JsonElement)(serialize.Invoke(viewModel, [viewModel.Board, candidate])
                ?? throw new InvalidDataException("Production collaboration item serialization returned no state.")),
            link => JsonSerializer.SerializeToElement(new { id = link.Id }),
            note => JsonSerializer.SerializeToElement(new { id = note.Id }),
            () => JsonSerializer.SerializeToElement(new { contentLocked = "unchanged" }));
        var batches = new List<IReadOnlyList<CollaborationLocalEntityMutation>>();
        // Each committed batch is collected; editPulses counts Edited events, to show the patch
        // went through the normal edit path.
        tracker.MutationsCommitted += (_, mutations) => batches.Add(mutations);
        var editPulses = 0;
        viewModel.Board.Edited += () => editPulses++;

        Require(viewModel.ToggleInteractiveState(item), "The collaboration specimen could not toggle on.");
        WaitForCollaborationBatch(batches, "isolated boolean toggle");
        // Single throws unless the batches together hold exactly one mutation, so extra or missing
        // patches fail.
        var booleanMutation = batches.SelectMany(batch => batch).Single();
        // The entity id uses the Guid "N" format (32 hex digits, no hyphens), and the current
        // state's style byte must still be 0 for the Checkbox item.
        Require(batches.Count == 1 && editPulses > 0 &&
            booleanMutation.EntityId == item.Id.ToString("N") &&
            booleanMutation.Action == "patch" &&
            booleanMutation.Payload.TryGetProperty("interactiveIsOn", out var isOn) &&
            isOn.GetBoolean() &&
            booleanMutation.CurrentState is { } booleanState &&
            booleanState.GetProperty("interactiveStyle").GetByte() == 0,
            "An isolated toggle did not emit one normal Edited/timer-driven Interactive collaboration patch.");

        // Counters are reset so the style-change check sees only its own batch and pulses.
        batches.Clear();
        editPulses = 0;
        // The style is set straight on the item, not through a view model command, to check that a
        // property edit alone triggers a patch.
        item.InteractiveStyle = ImageItemViewModel.InteractiveStyleKind.CapsuleSlider;
        WaitForCollaborationBatch(batches, "isolated style change");
        var styleMutation = batches.SelectMany(batch => batch).Single();
        // The current state must still show the item as on from the earlier toggle, so the style
        // patch did not reset the state.
        Require(batches.Count == 1 && editPulses > 0 &&
            styleMutation.EntityId == item.Id.ToString("N") &&
            styleMutation.Action == "patch" &&
            styleMutation.Payload.TryGetProperty("interactiveStyle", out var style) &&
            style.GetByte() == (byte)ImageItemViewModel.InteractiveStyleKind.CapsuleSlider &&
            styleMutation.CurrentState is { } styleState &&
            styleState.GetProperty("interactiveIsOn").GetBoolean(),
            "An isolated style edit did not emit a normal Edited/timer-driven Interactive collaboration patch.");
        WriteReport(
            Path.Combine(outputDirectory, "interactive-collaboration-batches.json"),
            new { ok = true, affectedContent = false, affectedGeometry = false, booleanMutation, styleMutation });
        // Clears the dirty flag left by the edits before the view model is disposed.
        viewModel.Board.IsDirty = false;
    }
    /// <summary>
    /// Returns as soon as one batch appears, pumping the dispatcher so the tracker's timer can
    /// fire; gives up after three seconds.
    /// </summary>
    private static void WaitForCollaborationBatch(
        ICollection<IReadOnlyList<CollaborationLocalEntityMutation>> batches,
        string description)
    {
        var deadline = DateTime.UtcNow + TimeSpan.FromSeconds(3);
        while (batches.Count == 0)
        {
            if (DateTime.UtcNow >= deadline)
                throw new TimeoutException($"The normal collaboration timer did not publish the {description}.");
            PumpDispatcher();
        }
    }

    /// <summary>
    /// Throws MissingFieldException if the field is renamed or removed; a field holding null
    /// returns null.
    /// </summary>
    private static object GetPrivateField(MainViewModel source, string name)
    {
        var field = typeof(MainViewModel).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic)
            ?? throw new MissingFieldException(typeof(MainViewModel).FullName, name);
        return field.GetValue(source);
    }

    /// <summary>
    /// Selection changes are grouped in one batch, then the first item becomes the primary
    /// selection; an empty board passes null.
    /// </summary>
    private static void SelectAll(BoardViewModel board)
    {
        board.ClearSelection();
        using (board.BeginSelectionUpdateBatch())
            foreach (var item in board.Items)
                item.IsSelected = true;
        board.SetPrimarySelectionOnly(board.Items.FirstOrDefault());
    }

    private static Specimen Capture(ImageItemViewModel item) => new(
        item.Id,
        item.Name,
        item.InteractiveStyle,
        item.InteractiveIsOn,
        item.PixelWidth,
        item.PixelHeight,
        item.X,
        item.Y,
        item.Scale);

    /// <summary>
    /// Pumps until the task completes, then GetResult rethrows any task exception directly, not
    /// wrapped in an AggregateException.
    /// </summary>
    private static void WaitForTask(Task task, string description)
    {
        var deadline = DateTime.UtcNow + OperationTimeout;
        while (!task.IsCompleted)
        {
            if (DateTime.UtcNow >= deadline)
                throw new TimeoutException($"Timed out waiting for {description}.");
            PumpDispatcher();
        }
        task.GetAwaiter().GetResult();
    }

    /// <summary>
    /// Pushes a nested dispatcher frame so queued work and timers run, and leaves it when a
    /// Background-priority timer ticks after about 20 ms. The timer stops itself so it ends only
    /// this frame.
    /// </summary>
    private static void PumpDispatcher()
    {
        var frame = new DispatcherFrame();
        var timer = new DispatcherTimer(DispatcherPriority.Background)
        {
            Interval = TimeSpan.FromMilliseconds(20)
        };
        timer.Tick += (_, _) =>
        {
            timer.Stop();
            frame.Continue = false;
        };
        timer.Start();
        Dispatcher.PushFrame(frame);
    }

    /// <summary>
    /// Absolute tolerance of 1e-6, enough to absorb floating-point noise from serialization.
    /// </summary>
    private static bool Nearly(double first, double second) => Math.Abs(first - second) <= 1e-6;

    /// <summary>
    /// Every check failure becomes an InvalidDataException carrying the message, which Run reports
    /// and rethrows.
    /// </summary>
    private static void Require(bool condition, string message)
    {
        if (!condition)
            throw new InvalidDataException(message);
    }

    /// <summary>
    /// Overwrites the file with indented JSON, using the anonymous objects' property names as
    /// written.
    /// </summary>
    private static void WriteReport(string path, object report) =>
        File.WriteAllText(path, JsonSerializer.Serialize(report, new JsonSerializerOptions { WriteIndented = true }));

    /// <summary>
    /// Snapshot of the values each check compares; the Guid Id is what restore checks use to find
    /// the item, and Name is what paste checks use.
    /// </summary>
    private sealed record Specimen(
        Guid Id,
        string Name,
        ImageItemViewModel.InteractiveStyleKind Style,
        bool IsOn,
        int Width,
        int Height,
        double X,
        double Y,
        double Scale);
}
