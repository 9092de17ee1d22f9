/*
 * Runs a headless smoke test of outliner search, selected by a command-line switch. TryRunFromArgs
 * returns false when the switch is absent so normal startup can continue. Otherwise it runs Run,
 * prints a pass or fail line and sets the exit code. Run builds a board with nested folders and
 * several item kinds, applies a series of queries, and compares the names in OutlinerRows with the
 * expected names in order. The first failed expectation throws and ends the run.
 */
using InRef.Models;
using InRef.ViewModels;

namespace InRef.Services;

/// <summary>
/// Headless, deterministic regression coverage for the outliner search parser and filter.
/// The normal Debug launch remains interactive; invoke this before GUI startup with
/// <c>dotnet run -c Debug -- --outliner-search-smoke</c> for automated verification.
/// </summary>
public static class OutlinerSearchRegressionChecks
{
    public const string CommandLineSwitch = "--outliner-search-smoke";

    /// <summary>
    /// Returns true whenever the switch is present, whether the run passed or failed. exitCode is 0
    /// on pass and 1 on failure. The switch match ignores case, and null args are treated as empty.
    /// </summary>
    public static bool TryRunFromArgs(string[] args, out int exitCode)
    {
        exitCode = 0;
        if (!Array.Exists(args ?? Array.Empty<string>(),
                arg => string.Equals(arg, CommandLineSwitch, StringComparison.OrdinalIgnoreCase)))
        {
            return false;
        }

        try
        {
            Run();
            Console.WriteLine("OUTLINER SEARCH SMOKE PASSED");
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine("OUTLINER SEARCH SMOKE FAILED: " + ex);
            exitCode = 1;
        }
        return true;
    }

    public static void Run()
    {
        // Fixture: a collapsed Vehicles folder holds Steam, which holds the train image; the note
        // and the icon sit at the top level.
        var board = new BoardViewModel(loadOutlinerUiPreferences: false);
        var vehicles = NewItem(ImageItemViewModel.BoardObjectKind.Folder, "Vehicles");
        vehicles.OutlinerExpanded = false;
        var steam = NewItem(ImageItemViewModel.BoardObjectKind.Folder, "Steam");
        steam.FolderId = vehicles.Id;
        var train = NewItem(ImageItemViewModel.BoardObjectKind.Image,
            "Main Character", @"C:\References\train.png");
        train.FolderId = steam.Id;
        var note = NewItem(ImageItemViewModel.BoardObjectKind.Note, "Café notes");
        var icon = NewItem(ImageItemViewModel.BoardObjectKind.Icon, "Client Logo");
        foreach (ImageItemViewModel item in new[] { vehicles, steam, train, note, icon })
            board.Add(item, markDirty: false, autoAssignName: false);

        // Because Vehicles is collapsed, Steam and Main Character stay hidden, so only the three
        // top-level rows appear.
        RequireNames(board, "Vehicles", "Café notes", "Client Logo");

        // This query goes through OutlinerSearchInput and is applied by the flush before rows are
        // read. The later queries set OutlinerSearchText directly.
        board.OutlinerSearchInput = "mn chr";
        board.FlushOutlinerSearchForDiagnostics();
        RequireNames(board, "Main Character");
        // A match from inside a collapsed folder must show at depth 0 with no child expander.
        Require(board.OutlinerRows[0].Depth == 0 && !board.OutlinerRows[0].HasChildren,
            "Filtered results must be flat and must not expose misleading hierarchy controls.");
        // A misspelled query and an accent-free "cafe" must still find "Main Character" and "Café
        // notes".
        board.OutlinerSearchText = "charcter";
        RequireNames(board, "Main Character");
        board.OutlinerSearchText = "cafe";
        RequireNames(board, "Café notes");
        board.OutlinerSearchText = "Vehicles";
        RequireNames(board, "Vehicles");
        // folder: returns the folder together with everything beneath it, in hierarchy order.
        board.OutlinerSearchText = "folder:vehicles";
        RequireNames(board, "Vehicles", "Steam", "Main Character");
        // An empty quoted token and an empty structured value must each produce no rows.
        board.OutlinerSearchText = "\"\"";
        Require(board.OutlinerRows.Count == 0,
            "An empty quoted token must not flatten the entire hierarchy.");
        board.OutlinerSearchText = "name:\"\"";
        Require(board.OutlinerRows.Count == 0,
            "An empty structured value must not match every item.");
        board.OutlinerSearchText = "path:train.png";
        RequireNames(board, "Main Character");
        board.OutlinerSearchText = "type:image";
        RequireNames(board, "Main Character");
        board.OutlinerSearchText = "no-such-object";
        Require(board.OutlinerRows.Count == 0, "A non-matching query must hide every outliner row.");

        // Clearing returns to the collapsed top-level view, and the folder's saved expansion flag
        // must be unchanged.
        board.ClearOutlinerSearch();
        RequireNames(board, "Vehicles", "Café notes", "Client Logo");
        Require(!vehicles.OutlinerExpanded, "Search must not mutate the saved folder expansion state.");

        // Issue filtering depends on selection state as well as query text. Refresh the already
        // active search when an item is hidden and when selection changes away from it.
        icon.OutlinerVisible = false;
        // Issue results depend on selection as well as text, so each selection change is followed
        // by a mutation flush before rows are checked.
        board.OutlinerSearchText = "name:\"Client Logo\" issue:true";
        Require(board.OutlinerRows.Count == 0,
            "A hidden but unselected item must not report a selection issue.");
        icon.IsSelected = true;
        board.FlushOutlinerMutationForDiagnostics();
        RequireNames(board, "Client Logo");
        icon.IsSelected = false;
        board.FlushOutlinerMutationForDiagnostics();
        Require(board.OutlinerRows.Count == 0,
            "Issue-filter results must refresh when selection is cleared.");
        // Visibility is restored and search cleared so this state does not affect the type checks
        // that follow.
        icon.OutlinerVisible = true;
        board.ClearOutlinerSearch();

        // Type visibility remains orthogonal to kind filtering, including an audio role change.
        var video = NewItem(ImageItemViewModel.BoardObjectKind.Video, "Launch Reel");
        var model = NewItem(ImageItemViewModel.BoardObjectKind.Model, "Product Model");
        var music = NewItem(ImageItemViewModel.BoardObjectKind.Audio, "Ambient Track");
        music.AudioRole = AudioBoardRole.Music;
        var soundEffect = NewItem(ImageItemViewModel.BoardObjectKind.Audio, "Door Slam");
        soundEffect.AudioRole = AudioBoardRole.SoundEffect;
        foreach (ImageItemViewModel item in new[] { video, model, music, soundEffect })
            board.Add(item, markDirty: false, autoAssignName: false);
        // Plural type names select their kind. type:audio matches both audio items, while music
        // and sfx split them by AudioRole.
        board.OutlinerSearchText = "type:videos";
        RequireNames(board, "Launch Reel");
        board.OutlinerSearchText = "type:models";
        RequireNames(board, "Product Model");
        board.OutlinerSearchText = "type:audio";
        RequireNames(board, "Ambient Track", "Door Slam");
        board.OutlinerSearchText = "type:music";
        RequireNames(board, "Ambient Track");
        board.OutlinerSearchText = "type:sfx";
        RequireNames(board, "Door Slam");

        board.ClearOutlinerSearch();
        // The Audio kind toggle must hide audio rows even when no search text is active.
        board.OutlinerShowAudio = false;
        Require(board.OutlinerRows.All(row => row.Item.Kind != ImageItemViewModel.BoardObjectKind.Audio),
            "The explicit Audio kind filter did not hide audio rows.");
        board.OutlinerShowAudio = true;
        board.OutlinerSearchText = "type:music";
        // Under an active type:music query, switching the role to SoundEffect must drop the item
        // after the flush; the role is then restored.
        music.AudioRole = AudioBoardRole.SoundEffect;
        board.FlushOutlinerMutationForDiagnostics();
        Require(board.OutlinerRows.Count == 0,
            "Changing an audio role did not refresh the active music filter.");
        music.AudioRole = AudioBoardRole.Music;
        board.ClearOutlinerSearch();

        // Search must only hide rows; it must never change which board items are selected.
        board.ReplaceSelectionWithSingleItem(train);
        board.OutlinerSearchText = "cafe";
        Require(train.IsSelected,
            "Filtering a selected item out of view must preserve board selection.");
        board.ClearOutlinerSearch();
        Require(train.IsSelected,
            "Clearing search must preserve board selection.");
        // Empties the board once all checks have passed.
        board.Clear();
    }

    /// <summary>
    /// Builds a 320x200 item with a fresh id and an optional file path used by path: queries.
    /// </summary>
    private static ImageItemViewModel NewItem(
        ImageItemViewModel.BoardObjectKind kind,
        string name,
        string path = "") =>
        new(path, default(FileStamp), 320, 200, false, false, false)
        {
            Id = Guid.NewGuid(),
            Kind = kind,
            Name = name,
        };

    /// <summary>
    /// Compares display names in order with ordinal equality, so an extra, missing or reordered row
    /// fails the check.
    /// </summary>
    private static void RequireNames(BoardViewModel board, params string[] expected)
    {
        string[] actual = board.OutlinerRows.Select(row => row.Item.DisplayName).ToArray();
        Require(actual.SequenceEqual(expected, StringComparer.Ordinal),
            $"Expected [{string.Join(", ", expected)}], got [{string.Join(", ", actual)}].");
    }

    /// <summary>
    /// Throws on failure, which TryRunFromArgs catches to report the failure and set exit code 1.
    /// </summary>
    private static void Require(bool condition, string message)
    {
        if (!condition)
            throw new InvalidOperationException(message);
    }
}
