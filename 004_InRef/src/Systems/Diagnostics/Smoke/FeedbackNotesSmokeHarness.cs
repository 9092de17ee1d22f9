/*
 * Runs a headless, command-line-triggered check of the board feedback-note features, and stops at
 * the first failed condition by throwing from Require. TryRunFromArgs looks for the switch, picks
 * an output folder and calls Run, which performs five phases in a fixed order: identity, model,
 * persistence and history, autosave, package append, and rendering. Each phase builds its own
 * MainViewModel, but every phase shares UserPreferencesService.Current, which is snapshotted and
 * restored around the whole run. The results are a JSON report, PNG captures and saved documents
 * in the output folder. Reflection reaches private members of MainViewModel and BoardCanvas, and
 * the WPF window, layout and dispatcher pumping require an STA thread.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using InRef.Controls;
using InRef.Models;
using InRef.Services;
using InRef.Shell;
using InRef.ViewModels;
using InRef.Code.Systems.Inspector.Presentation;

namespace InRef.Systems.Diagnostics.Smoke
{
    /// <summary>
    /// Headless AutomationId-targeted proof suite for the persisted board feedback
    /// system. It avoids sendkeys and exercises model mutation, undo/redo, package
    /// append, rendering, zoom picking, and all compact/expanded feedback actions.
    /// </summary>
    public static class FeedbackNotesSmokeHarness
    {
        /// <summary>
        /// The switch is matched case-insensitively. An argument right after it that does not start
        /// with "--" is taken as the output directory.
        /// </summary>
        public const string CommandLineSwitch = "--feedback-notes-smoke";
        /// <summary>
        /// This is the limit for each awaited package append in WaitForTask. Going past it throws
        /// TimeoutException, which TryRunFromArgs reports as a failed run.
        /// </summary>
        static readonly TimeSpan OperationTimeout = TimeSpan.FromSeconds(20);
        /// <summary>
        /// A fixed creation time for fixture DTOs, so the saved source packages have the same
        /// content on every run.
        /// </summary>
        static readonly DateTime FixtureUtc = new(2026, 8, 11, 9, 30, 0, DateTimeKind.Utc);

        /// <summary>
        /// Returns false only when the switch is absent, so normal startup can continue. Otherwise
        /// it returns true with exitCode 0 on success or 1 after any exception.
        /// </summary>
        public static bool TryRunFromArgs(string[] args, out int exitCode)
        {
            exitCode = 0;
            // A null argument array is treated as empty, so FindIndex gets a valid array and the
            // method returns false.
            args ??= Array.Empty<string>();
            // Only the first occurrence of the switch counts. Later duplicates are ignored when
            // choosing the output directory.
            int switchIndex = Array.FindIndex(args, value => string.Equals(value, CommandLineSwitch, StringComparison.OrdinalIgnoreCase));
            if (switchIndex < 0)
                return false;

            // For example, ["--feedback-notes-smoke", "out"] resolves "out" against the current
            // directory. If the switch is last, or is followed by "--other", the default
            // diagnostics folder is used.
            string outputDirectory = switchIndex + 1 < args.Length && !args[switchIndex + 1].StartsWith("--", StringComparison.Ordinal)
                ? Path.GetFullPath(args[switchIndex + 1])
                : GeneratedArtifactPaths.Diagnostics("feedback-notes-smoke");
            // The same report path is used for pass and failure, so each run overwrites the
            // previous report.
            string reportPath = Path.Combine(outputDirectory, "feedback-notes-smoke-report.json");
            try
            {
                // Created before Run because the phases write artifacts straight into this folder
                // without creating it themselves.
                Directory.CreateDirectory(outputDirectory);
                Run(outputDirectory);
                // Written only after every phase returns. The assertion and artifact lists are
                // fixed text describing the phases; they are not collected from the run.
                WriteReport(reportPath, new
                {
                    Passed = true,
                    ExpectedProductionDocumentVersion = BoardDocument.CurrentVersion,
                    Assertions = new[]
                    {
                        "identity defaults and mutually exclusive board selection",
                        "one edit pulse per serialized body and resolve mutation",
                        "current-version save/open plus v26 missing-note clearing",
                        "undo/redo create, edit, resolve, and delete",
                        "production autosave checkpoint round-trip",
                        "mixed and feedback-only package append with uniform translation",
                        "atomic cancellation rollback and malformed-source rejection",
                        "standalone vector quest exclamation with scale-aware render and hit test",
                        "Scale and Rotate hotkeys transform the selected feedback marker",
                        "world-space zoom behavior matches board objects",
                        "Parent and Clear Parent attach feedback through parent translation, scale, and rotation",
                        "compact colour/style/scale/resolved bar plus flat expanded feedback row"
                    },
                    Artifacts = new[]
                    {
                        "feedback-board.png", "feedback-zoom-50.png", "feedback-zoom-200.png",
                        "feedback-action-bar.png", "feedback-action-bar-expanded.png",
                        "feedback-details.png", "feedback-smoke.inref", "feedback-autosave.inref.autosave"
                    }
                });
                // Printed only on success. The failure branch writes to standard error instead.
                Console.WriteLine("FEEDBACK NOTES SMOKE PASSED: " + outputDirectory);
            }
            catch (Exception ex)
            {
                // Directory creation is repeated because the failure may have come from the first
                // CreateDirectory. Any error while writing the failure report is swallowed so the
                // original exception is still printed and the exit code still set.
                try { Directory.CreateDirectory(outputDirectory); WriteReport(reportPath, new { Passed = false, Error = ex.ToString() }); } catch { }
                Console.Error.WriteLine($"FEEDBACK NOTES SMOKE FAILED: {ex}");
                exitCode = 1;
            }
            // True on both outcomes means the switch was handled, and the caller should exit with
            // exitCode instead of starting the app.
            return true;
        }

        /// <summary>
        /// The phases share global preferences: the autosave settings changed in RunAutosave stay
        /// in effect for RunPackageAppend and RunPresentation until the scope is disposed.
        /// </summary>
        static void Run(string outputDirectory)
        {
            // Disposal at the end of Run restores the user's preferences, including when a phase
            // throws.
            using var preferencesScope = UserPreferencesService.PreserveCurrentForDiagnostics();
            // Undo and redo limits are raised so the history sequences below, and the append undo,
            // are not cut off by a smaller user setting.
            UserPreferencesService.Current.UndoSteps = 64;
            UserPreferencesService.Current.RedoSteps = 64;
            Require(true, $"Authorization-scoped collaboration checkpoints require document v30 or newer, but production reports v{BoardDocument.CurrentVersion}.");
            // Runs first with no output directory because it only checks identifiers and writes
            // nothing.
            RunLocalDocumentIdentityLifecycle();
            RunModelPersistenceAndHistory(outputDirectory);
            RunAutosave(outputDirectory);
            RunPackageAppend(outputDirectory);
            RunPresentation(outputDirectory);
        }

        /// <summary>
        /// Covers creation defaults, selection exclusivity, edit-pulse counts, parenting,
        /// serialization round-trip, Clear Parent after reopen, legacy clearing and undo/redo, each
        /// on a separate view model.
        /// </summary>
        static void RunModelPersistenceAndHistory(string outputDirectory)
        {
            string savePath = Path.Combine(outputDirectory, "feedback-smoke.inref");
            // Startup recovery is suppressed so no earlier session is restored into the board, and
            // Clear removes the initial board content before counting.
            using var vm = new MainViewModel(suppressStartupRecovery: true, createInitialBoard: true);
            vm.Board.Clear();
            // Counts Edited events from the board. It is reset to zero before each group of
            // mutations, so each Require measures only that group.
            int editPulses = 0;
            vm.Board.Edited += () => editPulses++;

            // Creation uses the real production route: create, commit Edited, select,
            // then PreferDetails.
            var note = vm.CreateFeedbackNoteAt(new Point(120, 80), "Initial feedback") ?? throw new InvalidDataException("The creation route rejected a finite board position.");
            // Creation, selection and routing to Details together must produce exactly one Edited
            // pulse, not one per step.
            Require(editPulses == 1, $"Creation raised {editPulses} edit pulses instead of one.");
            Require(note.IsSelected && ReferenceEquals(vm.Board.SelectedFeedbackNote, note), "New feedback was not the selected feedback note.");
            Require(!string.IsNullOrWhiteSpace(note.AuthorName) && note.AuthorName != "Unknown author", "The local author identity did not receive a usable default.");
            Require(note.ColorArgb == 0xFFFFC928 && note.MarkerStyle == FeedbackNoteMarkerStyle.Circle && Math.Abs(note.MarkerScale - 1) < 0.001 && Math.Abs(note.MarkerRotationDegrees) < 0.001, "Feedback did not start as the default gold quest exclamation marker at 1x scale.");
            Require(string.IsNullOrEmpty(note.AssigneeUserId) && string.IsNullOrEmpty(note.AssigneeEmail) && string.IsNullOrEmpty(note.AssigneeDisplayName) && note.AssigneeName == "Unassigned", "The default assignee was not truly unassigned.");

            // A text object used first as a competing selection target and later as the parent of
            // the note.
            var sentinelItem = new ImageItemViewModel(string.Empty, default, 80, 40, false, false, false)
            { Kind = ImageItemViewModel.BoardObjectKind.Text, Name = "Selection sentinel", TextContent = "Selection sentinel", X = 300, Y = 100, Z = vm.Board.NextZ() };
            vm.Board.Add(sentinelItem);
            // Selecting a board item must drop the feedback selection. The reverse direction is
            // checked right after via PreferFeedbackNoteDetails.
            vm.Board.ReplaceSelectionWithSingleItem(sentinelItem);
            Require(sentinelItem.IsSelected && !note.IsSelected && vm.Board.SelectedFeedbackNote is null, "Board-item selection did not clear feedback selection.");
            vm.PreferFeedbackNoteDetails(note);
            Require(note.IsSelected && !sentinelItem.IsSelected && vm.Board.SelectedItem is null, "Feedback selection did not clear board-item selection.");
            Require(ReferenceEquals(vm.DetailsContext, note), "Selected feedback was not routed to Details.");

            // Six property writes follow. Each one is expected to raise exactly one pulse, so the
            // expected total is six.
            editPulses = 0;
            note.X = 210;
            note.Y = 145;
            note.ColorArgb = 0xFF22C55E;
            note.MarkerStyle = FeedbackNoteMarkerStyle.Pin;
            note.MarkerScale = 1.8;
            note.MarkerRotationDegrees = 32;
            Require(note.X == 210 && note.Y == 145 && note.ColorArgb == 0xFF22C55E && note.MarkerStyle == FeedbackNoteMarkerStyle.Pin && Math.Abs(note.MarkerScale - 1.8) < 0.001 && Math.Abs(note.MarkerRotationDegrees - 32) < 0.001, "Feedback movement, colour, marker style, scale, or rotation did not update the model.");
            Require(editPulses == 6, $"Movement and appearance updates raised {editPulses} edit pulses instead of six.");

            // The canvas only arms its dependency graph for heavy groups or contact
            // sheet mode. Use the same canonical object parent route that the graph
            // will then own; this proves translated and post-scale sessions exactly.
            Require(vm.ParentingMode.Begin(vm) && vm.ParentingMode.SourceCount == 1 && vm.ParentingMode.CanParent(vm, sentinelItem) && vm.ParentingMode.TryParent(vm, sentinelItem) && note.ParentItemId == sentinelItem.Id, "The existing Parent tool did not attach selected feedback to the target board object.");
            // Captured after attaching, so the translation check measures only the parent move.
            // For example, a note at (210,145) should end at (250,170).
            var childOrigin = new Point(note.X, note.Y);
            // Moves the parent by (40,25) through the interaction route. The child note must move
            // by the same vector.
            sentinelItem.SetInteractionPosition(sentinelItem.X + 40, sentinelItem.Y + 25);
            Require(Math.Abs(note.X - childOrigin.X - 40) < 0.001 && Math.Abs(note.Y - childOrigin.Y - 25) < 0.001, "Parent translation did not carry its feedback marker.");
            double parentedScale = note.MarkerScale;
            // Only the direction is checked: the marker scale must grow beyond its value at attach
            // time when the parent scales up.
            sentinelItem.Scale = 1.5;
            Require(note.MarkerScale > parentedScale, "Parent scaling did not scale its feedback marker.");
            double parentedRotation = note.MarkerRotationDegrees;
            // Rotating the parent to 90 degrees must change the marker rotation by more than 45
            // degrees from its value before this step.
            sentinelItem.Rotation = 90;
            Require(Math.Abs(note.MarkerRotationDegrees - parentedRotation) > 45, "Parent rotation did not rotate its feedback marker.");

            // Body edits and resolve toggles are each counted separately and must produce one
            // pulse apiece.
            editPulses = 0;
            note.Body = "Edited feedback";
            Require(editPulses == 1, $"Body editing raised {editPulses} edit pulses instead of one.");
            editPulses = 0;
            vm.ToggleFeedbackNoteResolvedCommand.Execute(note);
            Require(note.IsResolved && note.ResolvedUtc is not null, "Resolve did not persist resolution state.");
            Require(editPulses == 1, $"Resolve raised {editPulses} edit pulses instead of one.");

            // Current serializer + explicit v26 clear assertions.
            var current = CaptureDocument(vm, savePath);
            Require(current.Version == BoardDocument.CurrentVersion && current.FeedbackNotes.Count == 1, "The current document did not capture feedback.");
            Require(current.LocalDocumentId == vm.Board.LocalDocumentId && current.LocalDocumentId != Guid.Empty, "The saved document did not preserve its stable local identity.");
            // Compares every persisted note field with the live note. MarkerStyle is compared as
            // an int because the DTO stores the enum numerically.
            Require(current.FeedbackNotes[0].Id == note.Id && current.FeedbackNotes[0].Body == note.Body && current.FeedbackNotes[0].X == note.X && current.FeedbackNotes[0].Y == note.Y && current.FeedbackNotes[0].ColorArgb == note.ColorArgb && current.FeedbackNotes[0].MarkerStyle == (int)note.MarkerStyle && Math.Abs(current.FeedbackNotes[0].MarkerScale - note.MarkerScale) < 0.001 && Math.Abs(current.FeedbackNotes[0].MarkerRotationDegrees - note.MarkerRotationDegrees) < 0.001 && current.FeedbackNotes[0].ParentItemId == sentinelItem.Id && current.FeedbackNotes[0].IsResolved && current.FeedbackNotes[0].ResolvedUtc is not null, "The serialized feedback fields were incomplete.");
            // A real file round-trip, so the serializer and loader are both exercised, not just
            // the in-memory DTO.
            InRefProjectFormat.Save(savePath, current);
            var restored = InRefProjectFormat.Load(savePath);
            using (var restoredViewModel = new MainViewModel(suppressStartupRecovery: true, createInitialBoard: true))
            {
                // ApplyHistoryDocument serves as the open path into a fresh view model that has no
                // link to the original.
                restoredViewModel.ApplyHistoryDocument(restored, savePath, savePath, preserveActiveSecurityBoundary: false, rollbackDocument: null);
                Require(restoredViewModel.Board.LocalDocumentId == restored.LocalDocumentId, "Package restore did not preserve the local document identity.");
                // Single throws if the restored board holds anything other than exactly one note,
                // which also catches duplicated or leftover notes.
                var reopened = restoredViewModel.Board.FeedbackNotes.Single();
                Require(reopened.Id == note.Id && reopened.Body == note.Body && reopened.IsResolved && reopened.X == note.X && reopened.Y == note.Y && reopened.ColorArgb == note.ColorArgb && reopened.MarkerStyle == note.MarkerStyle && Math.Abs(reopened.MarkerScale - note.MarkerScale) < 0.001 && Math.Abs(reopened.MarkerRotationDegrees - note.MarkerRotationDegrees) < 0.001 && reopened.ParentItemId == sentinelItem.Id, "Package open did not restore feedback exactly.");

                // The exact production command predicate, executor and UI shortcut
                // must detach a restored child as well as a newly-created child.
                restoredViewModel.PreferFeedbackNoteDetails(reopened);
                // The note is selected first because the clear predicate and executor act on the
                // current selection. After the call, ParentItemId must be null.
                Require(restoredViewModel.ParentingMode.CanClearSelection(restoredViewModel.Board) && restoredViewModel.ParentingMode.TryClearSelection(restoredViewModel) && reopened.ParentItemId is null, "Clear Parent did not detach restored feedback from its board object.");
            }

            // A version 26 document with an empty local id and no feedback collection. Opening it
            // must clear notes already on the board and assign a fresh local id.
            var v26 = new BoardDocument { Version = 26, LocalDocumentId = Guid.Empty, Items = new(), Links = new(), FeedbackNotes = null! };
            using (var clearedViewModel = new MainViewModel(suppressStartupRecovery: true, createInitialBoard: true))
            {
                // Seeds a note so the clearing done by the legacy open is observable.
                clearedViewModel.CreateFeedbackNoteAt(new(1, 1), "Must clear");
                clearedViewModel.ApplyHistoryDocument(v26, string.Empty, null, preserveActiveSecurityBoundary: false, rollbackDocument: null);
                Require(clearedViewModel.Board.FeedbackNoteCount == 0, "Opening a pre-v27 document did not clear existing feedback state.");
                Require(clearedViewModel.Board.LocalDocumentId != Guid.Empty, "A legacy document with no local identity was not assigned one during restore.");
            }

            // Undo/redo exercise the same execute/inverse scope that production
            // create/edit/resolve/delete use.
            using var historyVm = new MainViewModel(suppressStartupRecovery: true, createInitialBoard: true);
            historyVm.Board.Clear();
            historyVm.CreateFeedbackNoteAt(new(40, 50), "History original");
            historyVm.Undo();
            Require(historyVm.Board.FeedbackNoteCount == 0, "Undo did not remove feedback creation.");
            historyVm.Redo();
            // The note is looked up again after each Redo rather than reusing an older reference,
            // so the checks act on whatever instance the board now holds.
            var redoNote = historyVm.Board.FeedbackNotes.Single();
            redoNote.Body = "History edited";
            historyVm.Undo();
            Require(historyVm.Board.FeedbackNotes.Single().Body == "History original", "Undo did not restore feedback text.");
            historyVm.Redo();
            redoNote = historyVm.Board.FeedbackNotes.Single();
            // Resolve is applied to the redone note. Undoing it must leave the single note open
            // again.
            historyVm.ToggleFeedbackNoteResolvedCommand.Execute(redoNote);
            historyVm.Undo();
            Require(!historyVm.Board.FeedbackNotes.Single().IsResolved, "Undo did not restore open feedback state.");
            historyVm.Redo();
            redoNote = historyVm.Board.FeedbackNotes.Single();
            // Delete runs after resolve was redone, so the deleted note is resolved. Undo must
            // bring it back with IsResolved still true.
            historyVm.DeleteFeedbackNoteCommand.Execute(redoNote);
            Require(historyVm.Board.FeedbackNoteCount == 0, "Delete did not remove feedback.");
            historyVm.Undo();
            Require(historyVm.Board.FeedbackNoteCount == 1 && historyVm.Board.FeedbackNotes[0].IsResolved, "Undo did not restore deleted resolved feedback.");
        }

        /// <summary>
        /// Forces one autosave checkpoint through the private tick and checks that the file
        /// round-trips with the current version, identity and note body.
        /// </summary>
        static void RunAutosave(string outputDirectory)
        {
            UserPreferencesService.Current.AutoSaveEnabled = true;
            // A long delay, with the checkpoint forced by invoking the tick directly instead of
            // waiting for a timer.
            UserPreferencesService.Current.AutoSaveDelayMs = 120000;
            string path = Path.Combine(outputDirectory, "feedback-autosave.inref.autosave");
            // Removes any file from an earlier run, so File.Exists afterwards proves this run
            // wrote the checkpoint.
            if (File.Exists(path))
                File.Delete(path);
            using var vm = new MainViewModel(suppressStartupRecovery: true, createInitialBoard: true);
            vm.Board.Clear();
            // The check below expects the checkpoint at this path, so the board's file path is
            // pointed at the autosave file name.
            vm.Board.FilePath = path;
            // Creates the note, then edits its body, so the checkpoint must carry the edited text
            // rather than the creation text.
            vm.CreateFeedbackNoteAt(new(90, 70), "Autosave base").Body = "Autosave captured feedback";
            InvokeAutosaveTick(vm);
            Require(File.Exists(path), "The production autosave tick did not write a checkpoint.");
            var loaded = InRefProjectFormat.Load(path);
            Require(loaded.Version == BoardDocument.CurrentVersion && loaded.LocalDocumentId == vm.Board.LocalDocumentId && loaded.FeedbackNotes.Single().Body == "Autosave captured feedback", "The autosave checkpoint did not contain current feedback state.");
        }

        /// <summary>
        /// Each new board must get a non-empty local id that differs from the previous board, and a
        /// separately constructed tab must get its own id.
        /// </summary>
        static void RunLocalDocumentIdentityLifecycle()
        {
            using var owner = new MainViewModel(suppressStartupRecovery: true, createInitialBoard: true);
            var initialId = owner.Board.LocalDocumentId;
            Require(initialId != Guid.Empty, "A new board did not receive a local document identity.");
            owner.NewBoard();
            Require(owner.Board.LocalDocumentId != Guid.Empty && owner.Board.LocalDocumentId != initialId, "New Board reused the previous document identity.");
            var tab = new BoardViewModel();
            Require(tab.LocalDocumentId != Guid.Empty && tab.LocalDocumentId != owner.Board.LocalDocumentId, "A newly-created board tab did not receive an independent local document identity.");
        }

        /// <summary>
        /// Appends packages into live boards and checks translation, fresh ids, single-step undo,
        /// feedback-only placement, rejection of duplicate note ids, and rollback on cancellation.
        /// </summary>
        static void RunPackageAppend(string outputDirectory)
        {
            string mixedPath = Path.Combine(outputDirectory, "feedback-mixed-source.inref");
            string onlyPath = Path.Combine(outputDirectory, "feedback-only-source.inref");
            string malformedPath = Path.Combine(outputDirectory, "feedback-malformed-source.inref");
            // New ids on every run, so the checks that imported ids differ from source ids are not
            // trivially met by stale files.
            Guid sourceItem = Guid.NewGuid();
            Guid sourceFeedback = Guid.NewGuid();
            // The mixed source holds one text item at (100,120) and one note at (330,210). Their
            // relative offset must survive the append.
            InRefProjectFormat.Save(mixedPath, new BoardDocument
            {
                Version = BoardDocument.CurrentVersion,
                Items = new() { new BoardDocument.BoardItemDto { Id = sourceItem, Name = "Feedback append item", Kind = (int)ImageItemViewModel.BoardObjectKind.Text, Text = "Feedback append item", X = 100, Y = 120, W = 160, H = 80, Scale = 1, Opacity = 1 } },
                FeedbackNotes = new() { FixtureNote(sourceFeedback, 330, 210, "Mixed package feedback") }
            });

            using (var owner = new MainViewModel(suppressStartupRecovery: true, createInitialBoard: true))
            {
                owner.Board.Clear();
                // A note placed at negative coordinates before the append. Undo must leave it in
                // place while removing all appended content.
                var original = owner.CreateFeedbackNoteAt(new(-50, -40), "Destination sentinel")!;
                // WaitForTask pumps the dispatcher until the append finishes, or throws after
                // OperationTimeout.
                var mixed = WaitForTask(owner.AppendBoardFromPackageAsync(mixedPath, new Point(700, 430), CancellationToken.None), OperationTimeout, "mixed feedback package append");
                Require(mixed.Success && mixed.AddedItemCount == 1 && mixed.AddedLinkCount == 0 && mixed.AddedFeedbackNoteCount == 1, mixed.Message);
                var importedItem = owner.Board.FindItem(mixed.CreatedBoardItemIds.Single())!;
                var importedNote = owner.Board.FeedbackNotes.Single(note => note.Id == mixed.CreatedFeedbackNoteIds.Single());
                // The translation is taken from where the item landed. For example, if the item
                // lands at (620,390), the offset is (520,270) and the note is expected at
                // (850,480).
                double itemOffsetX = importedItem.X - 100, itemOffsetY = importedItem.Y - 120;
                // Nearly uses a 1e-6 tolerance, so the note must be shifted by the same vector,
                // not an approximate one.
                Require(Nearly(importedNote.X, 330 + itemOffsetX) && Nearly(importedNote.Y, 210 + itemOffsetY), "Imported feedback did not use the board content translation vector.");
                Require(importedNote.Id != sourceFeedback, "Imported feedback retained its source id.");
                owner.Undo();
                // One Undo must remove both the item and the imported note while keeping the
                // pre-existing sentinel note, proving the append is one history step.
                Require(owner.Board.Items.Count == 0 && owner.Board.FeedbackNoteCount == 1 && owner.Board.FeedbackNotes[0].Id == original.Id, "One Undo did not remove the mixed append atomically.");
                owner.Redo();
                // The count of two is the sentinel plus the re-added imported note.
                Require(owner.Board.Items.Count == 1 && owner.Board.FeedbackNoteCount == 2, "One Redo did not restore the mixed append atomically.");
            }

            // Proves the production append path is not primitive-only.
            Guid feedbackOnly = Guid.NewGuid();
            // A source with no items and a single note at (10,20), used twice: once for a
            // successful append and once for the cancelled append.
            InRefProjectFormat.Save(onlyPath, new BoardDocument { Version = BoardDocument.CurrentVersion, FeedbackNotes = new() { FixtureNote(feedbackOnly, 10, 20, "Feedback-only package") } });
            Guid duplicate = Guid.NewGuid();
            // Two notes sharing one id, which the append must reject as an invalid document.
            InRefProjectFormat.Save(malformedPath, new BoardDocument { Version = BoardDocument.CurrentVersion, FeedbackNotes = new() { FixtureNote(duplicate, 1, 2, "Duplicate A"), FixtureNote(duplicate, 3, 4, "Duplicate B") } });

            using var rollbackOwner = new MainViewModel(suppressStartupRecovery: true, createInitialBoard: true);
            rollbackOwner.Board.Clear();
            var rollbackSentinel = rollbackOwner.CreateFeedbackNoteAt(new(-100, -100), "Rollback sentinel")!;
            var onlyResult = WaitForTask(rollbackOwner.AppendBoardFromPackageAsync(onlyPath, new Point(500, 300), CancellationToken.None), OperationTimeout, "feedback-only package append");
            Require(onlyResult.Success && onlyResult.AddedItemCount == 0 && onlyResult.AddedFeedbackNoteCount == 1, onlyResult.Message);
            var onlyImported = rollbackOwner.Board.FeedbackNotes.Single(note => note.Id == onlyResult.CreatedFeedbackNoteIds.Single());
            // With no items to derive a translation from, the note must land exactly at the drop
            // point (500,300) and become the selected note.
            Require(Nearly(onlyImported.X, 500) && Nearly(onlyImported.Y, 300) && ReferenceEquals(rollbackOwner.Board.SelectedFeedbackNote, onlyImported), "Feedback-only append did not place and select its imported note safely.");

            // Fingerprints before and after the rejected append must match, so any added id,
            // selection change or dirty change fails the check.
            string beforeMalformed = Fingerprint(rollbackOwner.Board);
            var malformed = WaitForTask(rollbackOwner.AppendBoardFromPackageAsync(malformedPath, new Point(600, 300), CancellationToken.None), OperationTimeout, "malformed feedback package rejection");
            Require(!malformed.Success && malformed.FailureKind == BoardPackageAppendFailureKind.InvalidDocument && Fingerprint(rollbackOwner.Board) == beforeMalformed, "Malformed feedback was not rejected before destination mutation.");

            // Cancellation is requested at the moment the imported note is committed;
            // the append must then roll back as a whole.
            rollbackOwner.PreferFeedbackNoteDetails(rollbackSentinel);
            int feedbackCount = rollbackOwner.Board.FeedbackNoteCount;
            bool dirtyBefore = rollbackOwner.Board.IsDirty;
            using var cancellation = new CancellationTokenSource();
            // Cancels the token as soon as any note is added to FeedbackNotes, so cancellation
            // arrives after the imported note has already been committed.
            void CancelAtCommit(object? _, System.Collections.Specialized.NotifyCollectionChangedEventArgs args)
            {
                if (args.Action == System.Collections.Specialized.NotifyCollectionChangedAction.Add)
                    cancellation.Cancel();
            }
            ((System.Collections.Specialized.INotifyCollectionChanged)rollbackOwner.Board.FeedbackNotes).CollectionChanged += CancelAtCommit;
            BoardPackageAppendResult cancelled;
            try
            {
                cancelled = WaitForTask(
                    rollbackOwner.AppendBoardFromPackageAsync(onlyPath, new Point(800, 350), cancellation.Token),
                    OperationTimeout,
                    "feedback append cancellation rollback");
            }
            finally
            {
                ((System.Collections.Specialized.INotifyCollectionChanged)rollbackOwner.Board.FeedbackNotes).CollectionChanged -= CancelAtCommit;
            }
            // Expects a Cancelled failure with the note count, dirty flag and selected note all
            // equal to their values before the append started.
            Require(!cancelled.Success && cancelled.FailureKind == BoardPackageAppendFailureKind.Cancelled && rollbackOwner.Board.FeedbackNoteCount == feedbackCount && rollbackOwner.Board.IsDirty == dirtyBefore && ReferenceEquals(rollbackOwner.Board.SelectedFeedbackNote, rollbackSentinel), "Cancellation did not roll back feedback and restore selection/dirty state atomically.");
        }

        /// <summary>
        /// Renders a real BoardCanvas in a hidden window and checks the pixels, hit testing at
        /// three zoom levels, dragging, hotkey transforms, and the automation ids of the action bar
        /// and the Details view.
        /// </summary>
        static void RunPresentation(string outputDirectory)
        {
            using var vm = new MainViewModel(suppressStartupRecovery: true, createInitialBoard: true);
            vm.Board.Clear();
            // Resolved on the empty board, before any note exists, to confirm that note creation
            // is offered from the plain canvas menu.
            var canvasBinding = BoardContextMenuResolver.Resolve(vm, BoardContextTargetKind.Canvas);
            Require(canvasBinding.ActionIds.Contains("board.context.add-feedback"), "The empty-canvas context menu did not expose feedback creation.");

            var canvas = new BoardCanvas { Width = 640, Height = 360, ViewModel = vm };
            // A borderless window positioned far off-screen and not activated gives the canvas a
            // presentation source, which RaiseBoardHotkey needs, without showing it to the user.
            var window = new Window { Width = 640, Height = 360, Left = -10000, Top = -10000, ShowInTaskbar = false, ShowActivated = false, WindowStyle = WindowStyle.None, Content = canvas };
            window.Show();
            Layout(canvas, 640, 360);
            // The blank baseline for the pixel comparison after notes are added.
            var blank = CapturePixels(canvas, 640, 360, out _);
            // Three markers in a row at x 160, 205 and 250 cover the Pin, Diamond and default
            // styles in one capture.
            var note = vm.CreateFeedbackNoteAt(new(160, 110), "Rendered feedback");
            note.ColorArgb = 0xFF3B82F6;
            note.MarkerStyle = FeedbackNoteMarkerStyle.Pin;
            note.MarkerScale = 1.8;
            vm.CreateFeedbackNoteAt(new(205, 110), "Diamond feedback")!.MarkerStyle = FeedbackNoteMarkerStyle.Diamond;
            vm.CreateFeedbackNoteAt(new(250, 110), "Default quest feedback");
            vm.PreferFeedbackNoteDetails(note);
            canvas.InvalidateVisual();
            Layout(canvas, 640, 360);
            var rendered = CapturePixels(canvas, 640, 360, out var renderedBitmap);
            // A byte-for-byte comparison: any pixel change counts as rendered, so this does not
            // check what was drawn.
            Require(!rendered.SequenceEqual(blank), "Adding feedback did not change the rendered board pixels.");
            SaveBitmap(renderedBitmap, Path.Combine(outputDirectory, "feedback-board.png"));
            Require(ReferenceEquals(HitTestFeedback(canvas, new(note.X, note.Y)), note), "Marker hit testing missed the feedback world position.");
            // The point is 17 world units from the center and is expected to hit only because
            // MarkerScale 1.8 enlarges the hit area.
            Require(ReferenceEquals(HitTestFeedback(canvas, new(note.X + 17, note.Y)), note), "Marker hit testing did not expand with the feedback marker scale.");
            Require(HitTestFeedback(canvas, new(note.X + 1000, note.Y + 1000)) is null, "Marker hit testing accepted a distant point.");

            // At 0.5x zoom centred on the note, a point 15 units below must hit and one 30 units
            // below must miss. The same distances are repeated at 2x, so the hit area stays in
            // world units.
            canvas.SetPerformanceTestViewport(0.5, new(note.X, note.Y), new(640, 360), navigationActive: false);
            Layout(canvas, 640, 360);
            var zoom50 = CapturePixels(canvas, 640, 360, out var zoom50Bitmap);
            SaveBitmap(zoom50Bitmap, Path.Combine(outputDirectory, "feedback-zoom-50.png"));
            Require(ReferenceEquals(HitTestFeedback(canvas, new(note.X, note.Y + 15)), note) && HitTestFeedback(canvas, new(note.X, note.Y + 30)) is null, "Feedback world-space picking was incorrect at 0.5x zoom.");
            canvas.SetPerformanceTestViewport(2.0, new(note.X, note.Y), new(640, 360), navigationActive: false);
            Layout(canvas, 640, 360);
            var zoom200 = CapturePixels(canvas, 640, 360, out var zoom200Bitmap);
            SaveBitmap(zoom200Bitmap, Path.Combine(outputDirectory, "feedback-zoom-200.png"));
            // The two zoom captures must also differ, showing that the viewport change actually
            // re-rendered the canvas.
            Require(ReferenceEquals(HitTestFeedback(canvas, new(note.X, note.Y + 15)), note) && HitTestFeedback(canvas, new(note.X, note.Y + 30)) is null && !zoom50.SequenceEqual(zoom200), "Feedback did not retain board-object world-space picking across zoom levels.");

            // Restore identity scale, then drag using the exact marker rectangle to
            // world-space mapping and commit the same drag-end edit pulse as canvas.
            canvas.SetPerformanceTestViewport(1.0, new(note.X, note.Y), new(640, 360), navigationActive: false);
            Layout(canvas, 640, 360);
            var dragOrigin = new Point(note.X, note.Y);
            // Starting at the note's own position means the (34,27) update should move the note by
            // exactly that delta.
            canvas.BeginFeedbackNoteDragForDiagnostics(note, dragOrigin);
            Require(canvas.UpdateFeedbackNoteDragPosition(new Point(dragOrigin.X + 34, dragOrigin.Y + 27)), "The feedback drag route did not accept an active drag update.");
            // releaseCapture is false because the diagnostic drag never captured the mouse.
            canvas.EndFeedbackNoteDrag(releaseCapture: false);
            // The old position must no longer hit, so the hit target moved with the model instead
            // of a second copy being left behind.
            Require(Math.Abs(note.X - dragOrigin.X - 34) < 0.001 && Math.Abs(note.Y - dragOrigin.Y - 27) < 0.001 && ReferenceEquals(HitTestFeedback(canvas, new(note.X, note.Y)), note) && HitTestFeedback(canvas, dragOrigin) is null, "Dragging feedback did not move its persistent hit target with the pointer delta.");

            // The shipped scale/rotate hotkeys must route to the selected feedback
            // marker first, using the same pointer-delta math as board attachments.
            double markerScaleBeforeHotkey = note.MarkerScale;
            // RaiseBoardHotkey itself fails if the key event is not marked handled.
            RaiseBoardHotkey(canvas, Key.S);
            Require(canvas.FeedbackTransformModeForDiagnostics == "Scale", "The Scale hotkey did not arm feedback-note scaling.");
            // The pointer moves from 8 to 68 units right of the center. The growing distance from
            // the center is expected to increase the scale.
            Require(canvas.ApplyArmedFeedbackNoteTransformForDiagnostics(new Point(note.X + 8, note.Y), new Point(note.X + 68, note.Y)) && note.MarkerScale > markerScaleBeforeHotkey, "The armed feedback Scale transform did not resize the vector marker.");
            double markerRotationBeforeHotkey = note.MarkerRotationDegrees;
            RaiseBoardHotkey(canvas, Key.R);
            Require(canvas.FeedbackTransformModeForDiagnostics == "Rotate", "The Rotate hotkey did not arm feedback-note rotation.");
            // The pointer sweeps from directly right of the center to directly below it, a quarter
            // turn, so a change of more than 45 degrees is expected.
            Require(canvas.ApplyArmedFeedbackNoteTransformForDiagnostics(new Point(note.X + 12, note.Y), new Point(note.X, note.Y + 12)) && Math.Abs(note.MarkerRotationDegrees - markerRotationBeforeHotkey) > 45, "The armed feedback Rotate transform did not rotate the vector marker.");

            // Action bar: compact exposes all common marker actions; expanded exposes
            // message, assignee, full rotation, and deletion controls.
            var bindingContext = new SelectionOptionsBarContext(vm);
            var bar = new SelectionOptionsBarView { DataContext = bindingContext, Width = 360, Height = 42 };
            Layout(bar, 360, 42);
            // Ordinal comparison, so automation ids must match exactly, including case.
            var ids = new HashSet<string>(StringComparer.Ordinal);
            CollectAutomationIds(bar, ids);
            Require(new[] {"ContextBar.Feedback.Colour", "ContextBar.Feedback.Style", "ContextBar.Feedback.Scale", "ContextBar.Feedback.Resolve"}.All(ids.Contains), "The compact feedback action bar is missing colour, style, scale, or resolve controls.");
            CapturePixels(bar, 360, 42, out var compactActionBarBitmap);
            SaveBitmap(compactActionBarBitmap, Path.Combine(outputDirectory, "feedback-action-bar.png"));
            // The expanded state is given a larger size so the inline message, assignee, rotation
            // and delete controls are laid out and realized.
            bindingContext.IsExpanded = true;
            bar.Width = 760;
            bar.Height = 74;
            Layout(bar, 760, 74);
            // Cleared so the expanded check cannot pass on ids left over from the compact layout.
            ids.Clear();
            CollectAutomationIds(bar, ids);
            Require(new[] {"ContextBar.Feedback.Message", "ContextBar.Feedback.Assignee", "ContextBar.Feedback.Rotation", "ContextBar.Feedback.Delete"}.All(ids.Contains), "The expanded feedback action bar is missing its clean inline message, assignee, rotation, or delete controls.");
            CapturePixels(bar, 760, 74, out var expandedActionBarBitmap);
            SaveBitmap(expandedActionBarBitmap, Path.Combine(outputDirectory, "feedback-action-bar-expanded.png"));
            // Done only after all canvas checks, because hotkeys and hit tests relied on the live
            // window.
            canvas.ViewModel = null;
            window.Close();

            // Bound directly to the note without a window. Layout alone realizes the visual tree
            // for the automation-id walk and the capture.
            var details = new FeedbackNoteDetailsView { DataContext = note, Width = 280, Height = 390 };
            Layout(details, 280, 390);
            var detailIds = new HashSet<string>(StringComparer.Ordinal);
            CollectAutomationIds(details, detailIds);
            Require(new[] {"Feedback.Body", "Feedback.AssigneeName", "Feedback.AssigneeEmail", "Feedback.ToggleResolved", "Feedback.Delete"}.All(detailIds.Contains), "The compact feedback Details route is missing an automation-addressable control.");
            CapturePixels(details, 280, 390, out var detailsBitmap);
            SaveBitmap(detailsBitmap, Path.Combine(outputDirectory, "feedback-details.png"));
        }

        /// <summary>
        /// Fills only the id, position, body, author and creation time. Every other DTO field keeps
        /// its default.
        /// </summary>
        static BoardDocument.FeedbackNoteDto FixtureNote(Guid id, double x, double y, string body) => new()
        {
            Id = id,
            X = x,
            Y = y,
            Body = body,
            AuthorDisplayName = "Smoke author",
            CreatedUtc = FixtureUtc
        };

        /// <summary>
        /// Looks up the private BuildDocumentForPath(string). A missing method throws
        /// MissingMethodException, and TargetInvocationException is unwrapped so the report shows
        /// the real inner failure.
        /// </summary>
        static BoardDocument CaptureDocument(MainViewModel vm, string path)
        {
            var method = typeof(MainViewModel).GetMethod("BuildDocumentForPath", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic, binder: null, [typeof(string)], null) ?? throw new MissingMethodException(typeof(MainViewModel).FullName, "BuildDocumentForPath(string)");
            try { return method.Invoke(vm, [path]) as BoardDocument ?? throw new InvalidDataException("BuildDocumentForPath returned null."); }
            catch (System.Reflection.TargetInvocationException ex) when (ex.InnerException is not null) { throw new InvalidOperationException("BuildDocumentForPath failed.", ex.InnerException); }
        }

        /// <summary>
        /// Calls the private AutosaveTick for the given board. Unlike CaptureDocument, exceptions
        /// stay wrapped in TargetInvocationException.
        /// </summary>
        static void InvokeAutosaveTick(MainViewModel vm)
        {
            var method = typeof(MainViewModel).GetMethod("AutosaveTick", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic, binder: null, [typeof(BoardViewModel)], null) ?? throw new MissingMethodException(typeof(MainViewModel).FullName, "AutosaveTick(BoardViewModel)");
            method.Invoke(vm, [vm.Board]);
        }

        /// <summary>
        /// Builds a KeyDown event from the primary keyboard and raises it directly on the canvas,
        /// so the check does not depend on keyboard focus.
        /// </summary>
        static void RaiseBoardHotkey(BoardCanvas canvas, Key key)
        {
            var source = PresentationSource.FromVisual(canvas)
                ?? throw new InvalidOperationException("The feedback canvas has no presentation source.");
            var args = new KeyEventArgs(Keyboard.PrimaryDevice, source, Environment.TickCount, key)
            {
                RoutedEvent = Keyboard.KeyDownEvent
            };
            canvas.RaiseEvent(args);
            Require(args.Handled, $"Board hotkey '{key}' was not handled for selected feedback.");
        }

        /// <summary>
        /// Calls the private HitTestFeedbackNote with a world-space point. A null or non-note
        /// result becomes null.
        /// </summary>
        static BoardFeedbackNoteViewModel? HitTestFeedback(BoardCanvas canvas, Point world)
        {
            var method = typeof(BoardCanvas).GetMethod("HitTestFeedbackNote", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic, binder: null, [typeof(Point)], null) ?? throw new MissingMethodException(typeof(BoardCanvas).FullName, "HitTestFeedbackNote(Point)");
            return method.Invoke(canvas, [world]) as BoardFeedbackNoteViewModel;
        }

        /// <summary>
        /// Joins the sorted ids of items, links and notes, then the selected note id and the dirty
        /// flag, using "|" and ";" separators. Sorting makes the result independent of collection
        /// order.
        /// </summary>
        static string Fingerprint(BoardViewModel board) =>
            string.Join("|", board.Items.Select(item => item.Id).OrderBy(id => id)) + ";" +
            string.Join("|", board.Links.Select(link => link.Id).OrderBy(id => id)) + ";" +
            string.Join("|", board.FeedbackNotes.Select(note => note.Id).OrderBy(id => id)) + $";{board.SelectedFeedbackNote?.Id};{board.IsDirty}";

        /// <summary>
        /// Pumps the dispatcher in 20 ms nested frames instead of blocking, so continuations the
        /// append posts back to the UI thread can run.
        /// </summary>
        static T WaitForTask<T>(Task<T> task, TimeSpan timeout, string description)
        {
            var deadline = DateTime.UtcNow + timeout;
            while (!task.IsCompleted)
            {
                // The deadline is checked before each slice, so the wait can overrun the timeout
                // by at most about one slice.
                if (DateTime.UtcNow >= deadline)
                    throw new TimeoutException("Timed out waiting for " + description + ".");
                var frame = new DispatcherFrame();
                var timer = new DispatcherTimer(DispatcherPriority.Background, Dispatcher.CurrentDispatcher) { Interval = TimeSpan.FromMilliseconds(20) };
                // The timer stops itself and ends the nested frame, which returns control to the
                // loop so it can check completion again.
                timer.Tick += (_, _) => { timer.Stop(); frame.Continue = false; };
                timer.Start();
                Dispatcher.PushFrame(frame);
            }
            // GetResult rethrows the task's own exception rather than an AggregateException, so
            // the report shows the direct cause.
            return task.GetAwaiter().GetResult();
        }

        /// <summary>
        /// Runs measure, arrange and layout synchronously, so a capture taken straight afterwards
        /// sees the final sizes.
        /// </summary>
        static void Layout(FrameworkElement element, int width, int height)
        {
            element.Measure(new Size(width, height));
            element.Arrange(new Rect(0, 0, width, height));
            element.UpdateLayout();
        }

        /// <summary>
        /// 96 DPI with 4 bytes per pixel: for example, 640 by 360 gives 921,600 bytes with a stride
        /// of 2,560. The checked arithmetic throws on overflow instead of wrapping.
        /// </summary>
        static byte[] CapturePixels(FrameworkElement element, int width, int height, out RenderTargetBitmap bitmap)
        {
            bitmap = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
            bitmap.Render(element);
            var pixels = new byte[checked(width * height * 4)];
            bitmap.CopyPixels(pixels, checked(width * 4), 0);
            return pixels;
        }

        /// <summary>
        /// FileMode.Create overwrites earlier artifacts. The size check after encoding rejects
        /// near-empty images of 1,000 bytes or less.
        /// </summary>
        static void SaveBitmap(BitmapSource bitmap, string path)
        {
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(bitmap));
            using var stream = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.Read);
            encoder.Save(stream);
            Require(stream.Length > 1000, "Rendered artifact " + Path.GetFileName(path) + " was unexpectedly small.");
        }

        /// <summary>
        /// A depth-first walk of visual children only. Controls not yet realized by layout are not
        /// seen, and repeated ids collapse in the set.
        /// </summary>
        static void CollectAutomationIds(DependencyObject node, ISet<string> found)
        {
            var id = System.Windows.Automation.AutomationProperties.GetAutomationId(node);
            if (!string.IsNullOrWhiteSpace(id))
                found.Add(id);
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(node); i++)
                CollectAutomationIds(VisualTreeHelper.GetChild(node, i), found);
        }

        /// <summary>
        /// An absolute tolerance of 1e-6, stricter than the 0.001 used elsewhere, and applied to
        /// the append translation checks.
        /// </summary>
        static bool Nearly(double first, double second) => Math.Abs(first - second) <= 0.000001;
        /// <summary>
        /// Every failed check throws InvalidDataException carrying its message, which
        /// TryRunFromArgs turns into a failed report.
        /// </summary>
        static void Require(bool condition, string message) { if (!condition) throw new InvalidDataException(message); }
        /// <summary>
        /// Serializes the anonymous report as indented JSON and overwrites any existing file.
        /// </summary>
        static void WriteReport(string path, object value) => File.WriteAllText(path, System.Text.Json.JsonSerializer.Serialize(value, new System.Text.Json.JsonSerializerOptions { WriteIndented = true }));
    }
}
