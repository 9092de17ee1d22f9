/*
 * Exercises gauge items end to end while impersonating users: Run swaps the static sign-in session
 * and drives a MainViewModel, the style picker and a BoardCanvas through voting, locks, undo/redo,
 * drag, collaboration patch merging, step snapping, package save and reopen, clipboard copy and
 * paste, and legacy migration. Private canvas and view-model members are reached through
 * reflection, and asynchronous loads are waited on by pumping the dispatcher. The first unmet
 * expectation throws and ends the run. If every check passes, it renders each style and the picker
 * to PNG files and writes a JSON report, and the previous session is restored in every case.
 */
using InRef.Collaboration.Application;
using InRef.Controls;
using InRef.Models;
using InRef.Models.Auth;
using static InRef.Models.BoardDocument;
using InRef.Services;
using InRef.Services.Auth;
using InRef.ViewModels;
using System.IO;
using System.Reflection;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace InRef.Systems.Diagnostics.Smoke;

/// <summary>Persistent gauge category, picker styles, identity votes, history, canvas and persistence.</summary>
internal static class GaugeRegressionChecks
{
    /// <summary>
    /// This is the only failure path for the checks: a false condition throws
    /// InvalidOperationException carrying the message, so Run stops at the first broken
    /// expectation.
    /// </summary>
    private static void Require(bool condition, string message)
    {
        if (!condition) throw new InvalidOperationException(message);
    }

    /// <summary>
    /// Looks up a non-public instance method by name only and invokes it; a missing name fails
    /// through the null-forgiving operator, and an overloaded name would make GetMethod throw
    /// AmbiguousMatchException.
    /// </summary>
    private static object? Call(object target, string method, params object?[] args)
        => target.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic)!
            .Invoke(target, args);

    /// <summary>
    /// Runs nested dispatcher frames until the predicate holds, so queued work such as async load
    /// or paste continuations can execute on this thread between checks.
    /// </summary>
    private static void PumpUntil(Func<bool> complete)
    {
        // A single 20-second deadline covers the whole wait, not each frame.
        DateTime deadline = DateTime.UtcNow.AddSeconds(20);
        while (!complete())
        {
            if (DateTime.UtcNow > deadline)
                throw new TimeoutException("Gauge persistence timed out.");

            // Each frame exits once the dispatcher reaches ApplicationIdle priority, so all
            // higher-priority pending work runs before the predicate is tested again.
            DispatcherFrame frame = new();
            Dispatcher.CurrentDispatcher.BeginInvoke(
                DispatcherPriority.ApplicationIdle, new Action(() => frame.Continue = false));
            Dispatcher.PushFrame(frame);
        }
    }

    /// <summary>
    /// Output is the directory that receives the saved package, PNG renders and the report.
    /// </summary>
    internal static void Run(string output)
    {
        // Impersonation works by overwriting the static CurrentSession through reflection; each
        // authenticated session User builds shows up as voter id "user:" plus the user id, as the
        // next checks expect.
        PropertyInfo sessionProperty = typeof(AuthSessionCoordinator).GetProperty(nameof(AuthSessionCoordinator.CurrentSession))!;
        void User(string userId, string name) => sessionProperty.SetValue(null, new AuthSessionState
        {
            IsAuthenticated = true,
            UserId = userId,
            AccountId = "gauge-test",
            DisplayName = name
        });

        // Kept so the finally block at the end puts back the real session even when a check
        // throws.
        object? oldSession = sessionProperty.GetValue(null);
        try
        {
            User("alice", "Alice");
            using MainViewModel vm = new(suppressStartupRecovery: true);
            // Starts from an empty board so the single-item assertions later on hold.
            vm.Board.Clear();
            ImageItemViewModel item = vm.AddGaugeAtWorld(new Point(200, 120), ImageItemViewModel.GaugeStyleKind.Scale)!;
            Require(item.IsGauge && !item.IsInteractive && item.GaugeVotes.Count == 0, "Gauge is not a separate, initially unvoted category.");
            Require(vm.CurrentGaugeVoter.Id == "user:alice", "Gauge did not use signed-in identity.");

            GaugeStylePickerView picker = new();
            // Buttons are found by walking the picker's content tree (Border, then UniformGrid);
            // changing the picker's layout breaks these casts.
            Button[] buttons = ((UniformGrid)((Border)picker.Content).Child).Children.OfType<Button>().ToArray();
            Require(buttons.Length == 3, "Three gauge styles must be available.");
            foreach (ImageItemViewModel.GaugeStyleKind style in Enum.GetValues<ImageItemViewModel.GaugeStyleKind>())
            {
                bool chosen = false;
                // A new handler is added on every pass and never removed; earlier handlers still
                // fire but write only to their own iteration's chosen variable.
                picker.StyleChosen += (_, e) => chosen = e.GaugeStyle == style;
                // Each button's Tag holds its style, and the click is raised as a routed event, so
                // no window or rendering is needed.
                buttons.Single(b => Equals(b.Tag, style)).RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
                Require(chosen && vm.BeginGaugePlacement(style), "Gauge picker/placement failed.");
                Require(vm.PendingBoardItemPlacement?.Kind == Systems.Boards.Application.BoardItemPlacementKind.Gauge,
                    "Placement reused Interactive category.");
            }

            // Trace: Alice votes 0.73, Bob 0.20, then Alice 0.83, which should replace only her
            // own entry, leaving two votes, 0.83 and 0.20.
            vm.SetGaugeValue(item, 0.73);
            User("bob", "Bob");
            vm.SetGaugeValue(item, 0.20);
            User("alice", "Alice");
            vm.SetGaugeValue(item, 0.83);
            Require(item.GaugeVotes.Count == 2
                    && item.GaugeVotes["user:alice"].Value == 0.83
                    && item.GaugeVotes["user:bob"].Value == 0.20,
                "A user replaced or modified another user's vote.");
            item.Locked = true;
            Require(!vm.SetGaugeValue(item, 0), "Locked gauge accepted a vote.");
            item.Locked = false;
            // A gauge must refuse the boolean toggle used by interactive items.
            Require(!vm.ToggleInteractiveState(item), "Gauge accepted boolean toggle.");

            // Closing the pending history step makes the 0.63 vote its own undo entry, so Undo
            // must bring Alice back to 0.83.
            vm.CommitBoardGestureHistory();
            vm.SetGaugeValue(item, 0.63);
            Guid id = item.Id;
            vm.Undo();
            // The item is looked up again by Id because undo and redo may place a different
            // instance on the board.
            item = vm.Board.Items.Single(i => i.Id == id);
            Require(item.GaugeVotes["user:alice"].Value == 0.83 && item.GaugeVotes["user:bob"].Value == 0.20,
                "Undo changed another vote.");
            vm.Redo();
            item = vm.Board.Items.Single(i => i.Id == id);
            Require(item.GaugeVotes["user:alice"].Value == 0.63, "Redo lost vote.");

            // Drag interactions: own-only editing, remote protection and one commit.
            BoardCanvas canvas = new() { Width = 480, Height = 300, ViewModel = vm };
            try
            {
                Rect bounds = item.WorldBounds;
                // Maps a vote value and a row to a pip position: x runs from 36% to 93% of the
                // width, and two rows share 55% of the height starting at 36%. For example, value
                // 0.5 in row 0 gives x = left + 0.645 × width and y = top + 0.4975 × height. The
                // checks rely on row 1 holding Bob's 0.20 pip and row 0 being Alice's own row.
                Point Pip(double value, int row) =>
                    new(bounds.Left + bounds.Width * (0.36 + 0.57 * value), bounds.Top + bounds.Height * (0.36 + (row + 0.5) * 0.55 / 2));
                Require(!(bool)Call(canvas, "TryBeginGaugeDrag", item, Pip(0.2, 1))!,
                    "Remote pip was draggable.");
                Require((bool)Call(canvas, "TryBeginGaugeDrag", item, Pip(0.5, 0))!,
                    "Own pip could not start dragging.");
                // Dragging far past the right edge is expected to clamp to 1.0 on commit.
                Call(canvas, "UpdateGaugeDrag", new Point(bounds.Right + 100, bounds.Top));
                Require(item.GaugeVotes["user:alice"].Value == 0.63, "Drag preview changed persistent votes.");
                // Passing true commits the drag and passing false cancels it.
                Call(canvas, "EndGaugeDrag", true);
                Require(item.GaugeVotes["user:alice"].Value == 1.0 && item.GaugeVotes["user:bob"].Value == 0.20,
                    "Drag did not isolate own vote.");
                // A single undo must reverse the whole drag, so the drag has to produce exactly
                // one history entry.
                vm.Undo();
                item = vm.Board.Items.Single(i => i.Id == id);
                Require(item.GaugeVotes["user:alice"].Value == 0.63, "One undo did not reverse the drag.");

                // Cancellation and identity switch before release leave votes untouched.
                Call(canvas, "TryBeginGaugeDrag", item, Pip(0.5, 0));
                Call(canvas, "UpdateGaugeDrag", Pip(0.0, 0));
                Call(canvas, "EndGaugeDrag", false);
                Require(item.GaugeVotes["user:alice"].Value == 0.63, "Cancelled drag persisted a vote.");
                Call(canvas, "TryBeginGaugeDrag", item, Pip(0.5, 0));
                // The signed-in user changes before release, yet Bob's vote must stay at 0.20.
                User("bob", "Bob");
                Call(canvas, "EndGaugeDrag", true);
                Require(item.GaugeVotes["user:bob"].Value == 0.20, "Identity changed during drag and committed for the wrong user.");
                User("alice", "Alice");

                // A remote projection replacing the local item mid-drag must
                // keep the preview and still land the original identity's vote.
                Call(canvas, "TryBeginGaugeDrag", item, Pip(0.5, 0));
                Call(canvas, "UpdateGaugeDrag", Pip(0.9, 0));
                ImageItemViewModel remote = new(string.Empty, new FileStamp(0, 0), 340, 180)
                {
                    Id = item.Id,
                    Kind = item.Kind,
                    GaugeStyle = item.GaugeStyle,
                    X = item.X,
                    Y = item.Y,
                    Scale = item.Scale,
                    Name = item.Name
                };
                remote.ImportGaugeVoteFields(item.ExportGaugeVoteFields());
                remote.SetGaugeVote("user:bob", "Bob", 0.35);
                vm.Board.Remove(item, markDirty: true);
                vm.Board.Add(remote, markDirty: true, autoAssignName: true);
                item = remote;
                Call(canvas, "EndGaugeDrag", true);
                // A tolerance is used because 0.90 comes back through pip geometry rather than
                // being set directly.
                Require(Math.Abs(item.GaugeVotes["user:alice"].Value - 0.90) < 0.0001
                        && item.GaugeVotes["user:bob"].Value == 0.35,
                    "A remote update arriving mid-drag lost a vote.");
            }
            finally
            {
                // Detaches the canvas from the view model even when a drag check fails.
                canvas.ViewModel = null;
            }

            // Collaboration projections patch only the local actor's fields.
            System.Text.Json.JsonElement before = Capture(item);
            vm.SetGaugeValue(item, 0.93);
            System.Text.Json.JsonElement afterAlice = Capture(item);
            // Resets the vote fields to the baseline so Bob's change is diffed from the same
            // starting point as Alice's, which simulates two concurrent edits.
            item.ImportGaugeVoteFields(Fields(before));
            User("bob", "Bob");
            vm.SetGaugeValue(item, 0.40);
            System.Text.Json.JsonElement afterBob = Capture(item);
            System.Text.Json.JsonElement patchA = CollaborationJsonPatch.Diff(before, afterAlice);
            System.Text.Json.JsonElement patchB = CollaborationJsonPatch.Diff(before, afterBob);
            // Each patch must touch exactly one top-level field, and the two field names must
            // differ, so votes from different users never collide.
            Require(patchA.EnumerateObject().Count() == 1 && patchB.EnumerateObject().Count() == 1,
                "Voting emitted unrelated fields, risking concurrent conflicts.");
            Require(patchA.EnumerateObject().Single().Name != patchB.EnumerateObject().Single().Name,
                "Two users share a collaboration field.");
            // The patches are applied in both orders, and both results must hold Alice 0.93 and
            // Bob 0.40.
            JsonElement mergedAB = CollaborationJsonPatch.Apply(CollaborationJsonPatch.Apply(before, patchA), patchB);
            item.ImportGaugeVoteFields(Fields(mergedAB));
            Require(item.GaugeVotes["user:alice"].Value == 0.93 && item.GaugeVotes["user:bob"].Value == 0.40,
                "Concurrent votes lost data.");
            JsonElement mergedBA = CollaborationJsonPatch.Apply(CollaborationJsonPatch.Apply(before, patchB), patchA);
            item.ImportGaugeVoteFields(Fields(mergedBA));
            Require(item.GaugeVotes["user:alice"].Value == 0.93 && item.GaugeVotes["user:bob"].Value == 0.40,
                "Reverse concurrent delivery lost data.");

            // Five-step rating snapping and style replacement retain all votes.
            User("alice", "Alice");
            item.GaugeStyle = ImageItemViewModel.GaugeStyleKind.Steps;
            vm.SetGaugeValue(item, 0.62);
            // Trace: with five steps the grid is 0, 0.25, 0.5, 0.75, 1.0; 0.62 is 0.12 from 0.5
            // and 0.13 from 0.75, so it snaps to 0.50.
            Require(item.GaugeVotes["user:alice"].Value == 0.50, "Five-step rating did not snap.");
            item.GaugeStyle = ImageItemViewModel.GaugeStyleKind.Dial;
            Require(item.GaugeVotes.Count == 2, "Restyling discarded votes.");

            // Full path so it compares equal to the reopened board's FilePath in the wait
            // predicate.
            string package = Path.GetFullPath(Path.Combine(output, "gauge-voting.inref"));
            Require(vm.SaveToPath(package, clearDirty: true), "Gauge package save failed.");
            using MainViewModel reopened = new(suppressStartupRecovery: true);
            reopened.OpenBoardFromPath(package);
            // Opening completes asynchronously, so the dispatcher is pumped until the path is set
            // and the single item has loaded.
            PumpUntil(() => reopened.Board.FilePath == package && reopened.Board.Items.Count == 1);
            ImageItemViewModel restored = reopened.Board.Items.Single();
            Require(restored.IsGauge
                    && restored.GaugeStyle == ImageItemViewModel.GaugeStyleKind.Dial
                    && restored.GaugeVotes.Count == 2
                    && restored.GaugeVotes["user:bob"].DisplayName == "Bob",
                "Gauge package lost category, style, identities or votes.");
            reopened.Board.ReplaceSelectionWithSingleItem(restored);
            // System clipboard writes are suppressed; the copied data is read back from the view
            // model's private _internalClipboardData field instead.
            using (ClipboardUtil.SuppressSystemWritesForDiagnostics())
                reopened.CopySelectionToClipboard();
            IDataObject data = (IDataObject)typeof(MainViewModel).GetField("_internalClipboardData",
                BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(reopened)!;
            using MainViewModel pasted = new(suppressStartupRecovery: true);
            pasted.Board.Clear();
            Task pasteTask = pasted.PasteFromDataObjectAsync(data, new Point(100, 100));
            // Waits for the paste by pumping the dispatcher, then GetResult rethrows any exception
            // the paste raised.
            PumpUntil(() => pasteTask.IsCompleted);
            pasteTask.GetAwaiter().GetResult();
            Require(pasted.Board.Items.Single().GaugeVotes.Count == 2
                    && pasted.Board.Items.Single().IsGauge,
                "Native clipboard lost gauge votes.");

            // Earlier single-scalar gauges and their object vote migrate.
            BoardItemDto legacyDto = new()
            {
                Kind = 16,
                InteractiveStyle = 7,
                InteractiveGaugeValue = 0.71
            };
            // Creates a Checkbox interactive item, then applies a DTO with raw numeric kind and
            // style and a single scalar value through the private static migration method. The
            // item must become a gauge whose value sits under the "legacy" voter.
            ImageItemViewModel migrated = vm.AddInteractiveAtWorld(new Point(), ImageItemViewModel.InteractiveStyleKind.Checkbox)!;
            typeof(MainViewModel).GetMethod("ApplyInteractiveDtoToItem", BindingFlags.NonPublic | BindingFlags.Static)!
                .Invoke(null, [legacyDto, migrated]);
            Require(migrated.IsGauge && migrated.GaugeVotes["legacy"].Value == 0.71, "Legacy gauge migration lost its rating.");

            // Runs last because Render overwrites the item's votes and style.
            Render(output, item, picker);
            // Reached only when every Require above passed, so the report always records success.
            File.WriteAllText(Path.Combine(output, "gauge-report.json"), JsonSerializer.Serialize(new
            {
                success = true,
                checks = new[]
                {
                    "separate gauge category and three picker styles",
                    "empty gauges have no implicit vote",
                    "signed-in identity owns one pip",
                    "multiple users update only their own vote",
                    "locks",
                    "undo and redo preserve other votes",
                    "own-row drag and remote pip protection",
                    "drag preview, cancel and identity-switch cancellation",
                    "independent per-user collaboration fields merge in both orders",
                    "remote projection replacement during drag",
                    "five-step snapping and restyling",
                    "package identity/style/vote roundtrip",
                    "native clipboard",
                    "legacy scalar migration",
                    "three-style rendering"
                }
            }, new JsonSerializerOptions { WriteIndented = true }));
        }
        finally
        {
            // Restores the session captured before the run, including a null one.
            sessionProperty.SetValue(null, oldSession);
        }
    }

    /// <summary>
    /// Round-trips the JSON through BoardItemDto and returns its per-voter field map, the form
    /// ImportGaugeVoteFields accepts.
    /// </summary>
    private static Dictionary<string, System.Text.Json.JsonElement> Fields(System.Text.Json.JsonElement json)
        => System.Text.Json.JsonSerializer.Deserialize<BoardItemDto>(json)!.GaugeVoteFields!;

    /// <summary>
    /// Only kind, style and vote fields are serialized, so a patch between two captures reflects
    /// voting and nothing else.
    /// </summary>
    private static System.Text.Json.JsonElement Capture(ImageItemViewModel item)
        => System.Text.Json.JsonSerializer.SerializeToElement(new BoardItemDto
        {
            Kind = (byte)item.Kind,
            GaugeStyle = (byte)item.GaugeStyle,
            GaugeVoteFields = item.ExportGaugeVoteFields()
        });

    /// <summary>
    /// Adds a third voter, Chris, then draws each style side by side as Alice sees it. Panels are
    /// 340 wide at x = 10 + index × 360; for example, index 2 starts at 730 and ends at 1070,
    /// inside the 1080-wide image.
    /// </summary>
    private static void Render(string output, ImageItemViewModel item, GaugeStylePickerView picker)
    {
        item.SetGaugeVote("user:alice", "Alice", 0.85);
        item.SetGaugeVote("user:bob", "Bob", 0.20);
        item.SetGaugeVote("user:chris", "Chris", 0.50);

        DrawingVisual visual = new();
        using (DrawingContext context = visual.RenderOpen())
        {
            context.DrawRectangle(new SolidColorBrush(Color.FromRgb(24, 27, 32)),
                null, new Rect(0, 0, 1080, 250));
            foreach (ImageItemViewModel.GaugeStyleKind style in Enum.GetValues<ImageItemViewModel.GaugeStyleKind>())
            {
                item.GaugeStyle = style;
                item.Name = ImageItemViewModel.GaugeStyleName(style);
                // Steps uses 0.75 and 0.25 so that the displayed votes lie on its step grid.
                item.SetGaugeVote("user:alice", "Alice", style == ImageItemViewModel.GaugeStyleKind.Steps ? 0.75 : 0.85);
                item.SetGaugeVote("user:bob", "Bob", style == ImageItemViewModel.GaugeStyleKind.Steps ? 0.25 : 0.20);
                BoardGaugeRenderer.Draw(context, item, new Rect(10 + (int)style * 360, 10, 340, 225),
                    new SolidColorBrush(Color.FromRgb(36, 42, 50)), Brushes.SlateGray,
                    Brushes.WhiteSmoke, "user:alice", "Alice", null);
            }
        }
        Save(visual, 1080, 250, Path.Combine(output, "gauge-voting-styles.png"));

        // The picker is not hosted in a window, so measure, arrange and layout are forced before a
        // VisualBrush can paint it over a white background.
        picker.Measure(new Size(240, 180));
        picker.Arrange(new Rect(0, 0, 240, 180));
        picker.UpdateLayout();
        DrawingVisual pickerVisual = new();
        using (DrawingContext context = pickerVisual.RenderOpen())
        {
            context.DrawRectangle(Brushes.White, null, new Rect(0, 0, 240, 180));
            context.DrawRectangle(new VisualBrush(picker), null, new Rect(0, 0, 240, 180));
        }
        Save(pickerVisual, 240, 180, Path.Combine(output, "gauge-picker.png"));
    }

    /// <summary>
    /// Renders at 96 DPI, so width and height in pixels equal device-independent units. File.Create
    /// overwrites any earlier output.
    /// </summary>
    private static void Save(Visual visual, int width, int height, string path)
    {
        RenderTargetBitmap bitmap = new(width, height, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(visual);
        PngBitmapEncoder encoder = new();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        using FileStream stream = File.Create(path);
        encoder.Save(stream);
    }
}
