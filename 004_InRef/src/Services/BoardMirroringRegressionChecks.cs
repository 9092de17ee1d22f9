/*
 * Runs a series of smoke checks for board mirroring and gathers each outcome into one report. Each
 * check builds its own view model (or a bare BoardViewModel), clears it, adds items through Add
 * and then exercises one area: in-place mirroring with undo/redo, nested groups and locks,
 * rendered pixels, save/open and clipboard paste, coordinate mapping, and shortcut and menu
 * wiring. A check signals a broken expectation by throwing through Require. Check catches that
 * exception, so a failing check is recorded and the remaining ones still run. The order of calls
 * in Run sets the order of entries in the report.
 */
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using InRef.Shell;
using InRef.Systems.Diagnostics.Smoke;
using InRef.ViewModels;
namespace InRef.Services;
internal static class BoardMirroringRegressionChecks
{
    internal static RuntimeRegressionSmokeRunner.Report Run()
    {
        var report = new RuntimeRegressionSmokeRunner.Report();
        Check(report, "MirrorSelectionUndoRedo", SelectionHistory);
        Check(report, "MirrorNestedGroupAndLocks", Groups);
        Check(report, "MirrorPixelsAndCanvasExport", Pixels);
        Check(report, "MirrorPackageAndClipboardRoundTrip", RoundTrip);
        Check(report, "MirrorCoordinatesAndTiledVisibility", Coordinates);
        Check(report, "MirrorMenuAndShortcut", Commands);
        // The interaction checks from another class are passed in as a plain Action, so only
        // whether they throw counts here.
        Check(report, "MirrorMediaAndInteractiveTargets", BoardMirrorInteractionRegressionChecks.Run);
        return report;
    }
    /// <summary>
    /// Creates an 80×60 item of the given kind at (x, y), optionally under a parent, and adds it to
    /// the board. Every item starts with IsSelected set, so a later UpdateSelection treats all
    /// added items as the selection.
    /// </summary>
    private static ImageItemViewModel Add(BoardViewModel board, ImageItemViewModel.BoardObjectKind kind, double x = 0, double y = 0, Guid? parent = null)
    {
        var item = new ImageItemViewModel(string.Empty, new(0, 0), 80, 60, false, false, false, null)
        {
            Kind = kind,
            X = x,
            Y = y,
            ParentId = parent,
            IsSelected = true
        };
        board.Add(item);
        return item;
    }
    private static void SelectionHistory()
    {
        using var vm = new MainViewModel();
        vm.Board.Clear();
        // Folder, Group and Frame kinds are left out, so only leaf kinds are tested. Each
        // remaining kind is placed 100 apart on the same row, so index 2 lands at x = 200, y = 20.
        var kinds = Enum.GetValues<ImageItemViewModel.BoardObjectKind>()
            .Where(kind => kind is not ImageItemViewModel.BoardObjectKind.Folder and not ImageItemViewModel.BoardObjectKind.Group and not ImageItemViewModel.BoardObjectKind.Frame)
            .Select((kind, index) => Add(vm.Board, kind, index * 100, 20))
            .ToArray();
        // A non-zero rotation lets the check below show that an in-place mirror leaves Rotation
        // and Y unchanged.
        foreach (var item in kinds) item.Rotation = 31;
        vm.Board.UpdateSelection();
        // The return value is compared with the item count, so it must count each mirrored item
        // exactly once. Passing true means horizontal.
        Require(BoardMirrorOperations.MirrorSelection(vm, true) == kinds.Length, "A canvas object kind was omitted.");
        Require(kinds.All(item => item.FlipHorizontal && !item.FlipVertical && item.Rotation == 31 && item.Y == 20), "A leaf moved or rotated when mirrored in place.");
        // A single undo must clear the flip on every item, which only holds if the mirror is
        // recorded as one history step.
        vm.Undo();
        Require(vm.Board.Items.All(item => !item.FlipHorizontal && !item.FlipVertical), "Undo did not restore all objects atomically.");
        vm.Redo();
        Require(vm.Board.Items.All(item => item.FlipHorizontal), "Redo lost mirror state.");
        // Passing false mirrors vertically. The flags must combine, so each item ends with both
        // flips set.
        BoardMirrorOperations.MirrorSelection(vm, false);
        Require(vm.Board.Items.All(item => item.FlipHorizontal && item.FlipVertical), "Vertical mirror replaced horizontal state.");
    }
    private static void Groups()
    {
        using var vm = new MainViewModel();
        vm.Board.Clear();
        // Builds a polygon group that holds a nested group (containing a rotated shape) and a text
        // item placed directly in it. Because Add selects everything, descendants are selected
        // along with their containers.
        var group = Add(vm.Board, ImageItemViewModel.BoardObjectKind.Group);
        group.GroupShape = ImageItemViewModel.GroupShapeKind.Polygon;
        // Points are normalized. A horizontal mirror maps x to 1 − x, so (0,0) becomes (1,0),
        // (1,.2) becomes (0,.2) and (.3,1) becomes (.7,1).
        Point[] polygon = [new(0, 0), new(1, .2), new(.3, 1)];
        group.SetGroupPolygonPoints(polygon);
        var bundle = Add(vm.Board, ImageItemViewModel.BoardObjectKind.Group, parent: group.Id);
        var left = Add(vm.Board, ImageItemViewModel.BoardObjectKind.Shape, 10, 20, bundle.Id);
        var right = Add(vm.Board, ImageItemViewModel.BoardObjectKind.Text, 210, 90, group.Id);
        left.Rotation = 27;
        var note = new BoardFeedbackNoteViewModel
        {
            ParentItemId = left.Id,
            X = 30,
            Y = 35,
            MarkerRotationDegrees = 12
        };
        vm.Board.AddFeedbackNote(note, markDirty: true);
        // Snapshot of position and rotation by Id, used after the second mirror to prove it is an
        // identity.
        var before = vm.Board.Items.ToDictionary(item => item.Id, item => (item.X, item.Y, item.Rotation));
        vm.Board.UpdateSelection();
        BoardMirrorOperations.MirrorSelection(vm, true);
        Require(group.GroupPolygonPoints.Count == polygon.Length && group.GroupPolygonPoints[0] == new Point(1, 0),
            "Mirroring replaced the authored group polygon.");
        // A horizontal mirror negates rotation (27 becomes −27). A descendant mirrored once by its
        // group and again as a selected item would fail the flip check.
        Require(left.FlipHorizontal && right.FlipHorizontal && left.Rotation == -27,
            "Nested selected descendants were omitted or reflected twice.");
        Require(left.X > right.X, "Group children did not swap sides together.");
        // The note is pinned to the left shape at X 30. Its anchor must follow the reflection past
        // 200, while Y and the marker's rotation stay as they were.
        Require(note.X > 200 && note.Y == 35 && note.MarkerRotationDegrees == 12,
            "Mirroring a group lost the feedback pin's reflected anchor or readable marker.");
        // 完整正規化的鏡像為以世界為準的恆等變換。浮點誤差超過捨入容忍範圍即可視為失敗。
        BoardMirrorOperations.MirrorSelection(vm, true);
        Require(group.GroupPolygonPoints.Count == polygon.Length &&
                group.GroupPolygonPoints.Zip(polygon).All(pair => (pair.First - pair.Second).Length < .0000001),
            "Double mirror did not restore the group polygon.");
        Require(Math.Abs(note.X - 30) < .0000001 && note.Y == 35, "Double mirror did not restore feedback position.");
        foreach (var item in vm.Board.Items)
        {
            var original = before[item.Id];
            Require(Math.Abs(item.X - original.X) < .0000001 && Math.Abs(item.Y - original.Y) < .0000001 &&
                    Math.Abs(item.Rotation - original.Rotation) < .0000001 && !item.FlipHorizontal,
                "Mirroring a nested group twice was not an identity.");
        }
        // Undo reverses only the second mirror, so the board must return to the once-mirrored
        // state.
        vm.Undo();
        Require(vm.Board.Items.Single(item => item.Id == left.Id).FlipHorizontal, "Undo did not restore a reflected group descendant.");
        Require(vm.Board.Items.Single(item => item.Id == group.Id).GroupPolygonPoints[0] == new Point(1, 0),
            "Undo did not restore the reflected polygon.");
        vm.Redo();
        // After redo the item is looked up again by Id, so the lock is set on the instance the
        // board currently holds.
        right = vm.Board.Items.Single(item => item.Id == right.Id);
        right.Locked = true;
        // One locked descendant under the selected container must make the whole mirror change
        // nothing, so the result is 0.
        Require(BoardMirrorOperations.MirrorSelection(vm, horizontal: false) == 0,
            "Mirroring a container changed a locked descendant.");
    }
    /// <summary>
    /// Builds an 80×60 BGRA image with a distinct colour in each quadrant. Blue is set in the
    /// bottom half and green in the right half, and red only in the top-left, which gives red
    /// top-left, green top-right, blue bottom-left and blue+green bottom-right.
    /// </summary>
    private static BitmapSource Quadrants()
    {
        const int W = 80, H = 60;
        var bytes = new byte[W * H * 4];
        for (var y = 0; y < H; y++)
        {
            for (var x = 0; x < W; x++)
            {
                var offset = (y * W + x) * 4;
                bytes[offset] = y >= H / 2 ? (byte)255 : (byte)0;
                bytes[offset + 1] = x >= W / 2 ? (byte)255 : (byte)0;
                bytes[offset + 2] = x < W / 2 && y < H / 2 ? (byte)255 : (byte)0;
                bytes[offset + 3] = 255;
            }
        }
        var source = BitmapSource.Create(W, H, 96, 96, PixelFormats.Bgra32, null, bytes, W * 4);
        // Freezing makes the bitmap immutable, so it can be shared by the flattener and the
        // renderer.
        source.Freeze();
        return source;
    }
    private static void Pixels()
    {
        using var vm = new MainViewModel();
        vm.Board.Clear();
        var source = Quadrants();
        var image = Add(vm.Board, ImageItemViewModel.BoardObjectKind.Image);
        image.RasterDocument = RasterDocumentViewModel.FromBitmap(source, "Quadrants");
        image.ImageTitleVisible = false;
        var canvas = new InRef.Controls.BoardCanvas { ViewModel = vm };
        // Covers all four flip combinations on the same item.
        foreach (var horizontal in new[] { false, true })
            foreach (var vertical in new[] { false, true })
            {
                image.FlipHorizontal = horizontal;
                image.FlipVertical = vertical;
                var joined = InRef.Controls.RasterJoinRenderer.Compose([(image, source)]).Bitmap;
                // The export covers the item's bounds, so world point (10,10) is found at (10 −
                // bounds.X, 10 − bounds.Y) in the exported bitmap.
                Require(canvas.TryRasterizeItems([image], out var export, out var bounds), "Canvas export failed.");
                // 左上正規化像素在兩種鏡像方向都必須與實際匯出影像一致。
                var expected = Pixel(source, horizontal ? 69 : 10, vertical ? 49 : 10);
                Require(Pixel(joined, 10, 10) == expected, "Flattened image pixels ignored the mirror.");
                Require(Pixel(export, (int)(10 - bounds.X), (int)(10 - bounds.Y)) == expected,
                    "Board renderer/export differs from mirrored source pixels.");
            }
    }
    /// <summary>
    /// Reads one pixel (4 bytes, stride 4) and packs it into a uint, which is only compared for
    /// equality.
    /// </summary>
    private static uint Pixel(BitmapSource source, int x, int y)
    {
        var bytes = new byte[4];
        source.CopyPixels(new Int32Rect(x, y, 1, 1), bytes, 4, 0);
        return BitConverter.ToUInt32(bytes);
    }
    private static void RoundTrip()
    {
        // A unique temporary folder keeps repeated runs from sharing a package file.
        var folder = Path.Combine(Path.GetTempPath(), "inref-mirror-smoke-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        var file = Path.Combine(folder, "mirrored.inref");
        using var vm = new MainViewModel();
        vm.Board.Clear();
        var item = Add(vm.Board, ImageItemViewModel.BoardObjectKind.Note, 20, 40);
        item.FlipHorizontal = true;
        item.FlipVertical = true;
        item.NoteText = "Mirror me";
        Require(vm.SaveToPath(file), "The mirrored board package could not be saved.");
        using var restored = new MainViewModel();
        restored.OpenBoardFromPath(file);
        // Opening may finish later on the dispatcher, so the check pumps it until the saved item
        // appears.
        WaitUntil(() => restored.Board.Items.Any(value => value.Id == item.Id));
        var reopened = restored.Board.Items.Single(value => value.Id == item.Id);
        Require(reopened.FlipHorizontal && reopened.FlipVertical && reopened.NoteText == item.NoteText,
            "Opening the saved package lost mirror state/content.");
        var data = new DataObject();
        // Builds the board's own clipboard format, a JSON array of ClipboardItem, with both flips
        // set. The kind is stored as a byte.
        data.SetData("InRef.BoardItems.v1", System.Text.Json.JsonSerializer.Serialize<MainViewModel.ClipboardItem[]>(
        [
            new MainViewModel.ClipboardItem
            {
                Kind = (byte)item.Kind,
                W = 80,
                H = 60,
                Scale = 1,
                Opacity = 1,
                FlipHorizontal = true,
                FlipVertical = true,
                NoteText = item.NoteText
            }
        ]));
        restored.PasteFromDataObjectAsync(data, new Point(200, 200)).GetAwaiter().GetResult();
        // The paste adds a second item next to the reopened one, so exactly two items must exist,
        // each with both flips set.
        Require(restored.Board.Items.Count == 2 && restored.Board.Items.All(value => value.FlipHorizontal && value.FlipVertical),
            "Native clipboard paste lost mirror state.");
        // Calls the private SerializeCollaborationItem through reflection on the original view
        // model and unboxes the JsonElement it returns.
        var collaborationJson = (System.Text.Json.JsonElement)typeof(MainViewModel).GetMethod("SerializeCollaborationItem",
            System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!
            .Invoke(vm, [vm.Board, item])!;
        Require(collaborationJson.GetProperty("flipHorizontal").GetBoolean() &&
            collaborationJson.GetProperty("flipVertical").GetBoolean(),
            "Desktop collaboration did not publish the persisted mirror properties.");
    }
    private static void Coordinates()
    {
        // A bare BoardViewModel is enough here, since only item geometry is tested.
        var board = new BoardViewModel();
        var item = Add(board, ImageItemViewModel.BoardObjectKind.Image, 100, 200);
        item.FlipHorizontal = true;
        item.FlipVertical = true;
        foreach (var rotation in new[] { 0.0, 31.0, -67.0 })
        {
            item.Rotation = rotation;
            var point = new Point(110, 215);
            // Mapping content to world and back must return the point within 1e-7 at each rotation
            // while both flips are set.
            Require((item.WorldToContentPoint(item.ContentToWorldPoint(point)) - point).Length < .0000001,
                "Reflected/rotated coordinate mapping is not invertible.");
        }
        item.Rotation = 0;
        // The item spans (100,200) to (180,260). With both flips, a 20×20 region at offset (0,0)
        // maps to offset (80−20, 60−20) = (60,40), which is world (160,240).
        Require(item.GetVisibleUnrotatedImageWorldRect(new Rect(100, 200, 20, 20)) == new Rect(160, 240, 20, 20),
            "Tiled image visibility requested the unmirrored source region.");
        board.Clear();
    }
    private static void Commands()
    {
        using var vm = new MainViewModel();
        vm.Board.Clear();
        var item = Add(vm.Board, ImageItemViewModel.BoardObjectKind.Image);
        vm.Board.UpdateSelection();
        var board = new InRef.Controls.BoardCanvas { ViewModel = vm };
        Require(KeyBindingService.GetDefinition("board.mirror_horizontal")?.DefaultPrimary == "Alt+H" &&
                KeyBindingService.GetDefinition("board.mirror_vertical")?.DefaultPrimary == "Alt+V",
                "Mirror defaults missing.");
        // Runs the action through the canvas shortcut route by its id, not through
        // MirrorSelection.
        Require(board.TryExecuteShortcutAction("board.mirror_horizontal") && item.FlipHorizontal,
            "The configurable shortcut route did not execute mirror.");
        var menu = BoardContextMenuResolver.Resolve(vm, InRef.Controls.BoardContextTargetKind.Item);
        Require(menu.ActionIds.Contains("board.mirror_horizontal") && menu.ActionIds.Contains("board.mirror_vertical"),
            "Right-click actions are missing.");
        // The no-op callback is enough, since only the action ids of the built menu are inspected.
        var definition = BoardContextMenuDefinitionFactory.Create(menu, _ => { });
        Require(definition.ActionIds.Contains("board.mirror_horizontal") && definition.ActionIds.Contains("board.mirror_vertical"),
            "The displayed right-click menu dropped mirror actions.");
        item.Locked = true;
        menu = BoardContextMenuResolver.Resolve(vm, InRef.Controls.BoardContextTargetKind.Item);
        // Once the only selected item is locked, the resolver must drop the mirror action.
        Require(!menu.ActionIds.Contains("board.mirror_horizontal"), "A locked selection exposes mirror.");
    }
    /// <summary>
    /// Failures surface as InvalidOperationException, which Check turns into a failed report entry.
    /// </summary>
    private static void Require(bool condition, string message)
    {
        if (!condition) throw new InvalidOperationException(message);
    }
    /// <summary>
    /// Polls up to 15 seconds. Each pass pushes a dispatcher frame that exits from a
    /// Background-priority callback, so queued dispatcher work can run on this thread before ready
    /// is tested again.
    /// </summary>
    private static void WaitUntil(Func<bool> ready)
    {
        var timeout = System.Diagnostics.Stopwatch.StartNew();
        while (!ready() && timeout.Elapsed < TimeSpan.FromSeconds(15))
        {
            var frame = new System.Windows.Threading.DispatcherFrame();
            System.Windows.Threading.Dispatcher.CurrentDispatcher.BeginInvoke(
                System.Windows.Threading.DispatcherPriority.Background,
                new Action(() => frame.Continue = false));
            System.Windows.Threading.Dispatcher.PushFrame(frame);
            Thread.Sleep(5);
        }
        // Tested once more after the loop, so a timeout turns into a failure.
        Require(ready(), "Timed out waiting for the saved package to reopen.");
    }
    /// <summary>
    /// GetBaseException reports the innermost message, for example the inner error behind the
    /// TargetInvocationException raised by the reflective call in RoundTrip.
    /// </summary>
    private static void Check(RuntimeRegressionSmokeRunner.Report report, string name, Action check)
    {
        try { check(); report.AddPass(name); }
        catch (Exception ex) { report.AddFail(name, ex.GetBaseException().Message); }
    }
}
