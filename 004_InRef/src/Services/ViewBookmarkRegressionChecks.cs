/*
 * Smoke checks for view bookmarks that run when the process arguments contain
 * --view-bookmark-smoke, in any case. TryRunFromArgs returns false without the switch, so normal
 * startup can continue. With the switch it runs the checks, prints a pass or fail line and sets
 * exit code 0 or 1. Run performs four checks in order: collection editing and cycling, board dirty
 * tracking, JSON round-trip with load normalization, and camera round-trip across viewport
 * resizes. Require throws InvalidOperationException at the first broken expectation, so the
 * remaining checks are skipped after a failure.
 */
namespace InRef.Services;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Windows;

using InRef.Controls;
using InRef.Models;
using InRef.ViewModels;

public static class ViewBookmarkRegressionChecks
{
    public const string CommandLineSwitch = "--view-bookmark-smoke";

    /// <summary>
    /// Returns true whenever the switch is present, even when a check fails; the caller reads
    /// exitCode to learn the outcome. A null args array is treated as empty.
    /// </summary>
    public static bool TryRunFromArgs(string[] args, out int exitCode)
    {
        exitCode = 0;
        if (!Array.Exists(args ?? Array.Empty<string>(), argument =>
            string.Equals(argument, CommandLineSwitch, StringComparison.OrdinalIgnoreCase)))
        {
            return false;
        }

        try
        {
            Run();
            Console.WriteLine("VIEW BOOKMARK SMOKE PASSED");
        }
        catch (Exception ex)
        {
            // The whole exception, including its stack trace, is written to standard error.
            Console.Error.WriteLine($"VIEW BOOKMARK SMOKE FAILED: {ex}");
            exitCode = 1;
        }

        return true;
    }

    public static void Run()
    {
        VerifyAuthoredCollectionAndStableIdCycle();
        VerifyBoardDirtyBoundary();
        VerifyDtoRoundTripAndLoadNormalization();
        VerifyCameraRoundTripAcrossViewportSizes();
    }

    /// <summary>
    /// Counts authored edit pulses through the constructor callback. Each Add, effective Update,
    /// CommitRename, Remove and Clear with markDirty true must add exactly one pulse, so the
    /// running total goes 3, 4, 5, 6, 7. SetActive, GetAdjacent and CancelRename must add none.
    /// </summary>
    private static void VerifyAuthoredCollectionAndStableIdCycle()
    {
        var editPulses = 0;
        var collection = new BoardViewBookmarksViewModel(() => editPulses++);

        var first = RequireBookmark(collection.Add(new BoardCameraPresence(10, 20, 0.5), "Overview", markDirty: true));
        var second = RequireBookmark(collection.Add(new BoardCameraPresence(-30, 40, 1.25), "Details", markDirty: true));
        var third = RequireBookmark(collection.Add(new BoardCameraPresence(50, -60, 2.5), "Review", markDirty: true));
        Require(editPulses == 3, "Adding three bookmarks did not emit exactly three authored edit pulses.");
        Require(collection.CaptureDtos().Select(dto => dto.Id)
            .SequenceEqual(new[] { first.Id, second.Id, third.Id }),
            "Bookmark capture did not preserve authored collection order.");

        var editPulsesBeforeCycling = editPulses;
        // With no active bookmark, forward cycling starts at the first bookmark and reverse at the
        // last. With an active one, cycling wraps at both ends: from third, forward gives first;
        // from first, reverse gives third.
        collection.SetActive(null);
        Require(collection.GetAdjacent(reverse: false)?.Id == first.Id,
            "Forward cycling without an active bookmark did not start at the first ID.");
        Require(collection.GetAdjacent(reverse: true)?.Id == third.Id,
            "Reverse cycling without an active bookmark did not start at the last ID.");

        collection.SetActive(first.Id);
        Require(collection.GetAdjacent(reverse: false)?.Id == second.Id,
            "Forward cycling did not follow collection order.");
        Require(collection.GetAdjacent(reverse: true)?.Id == third.Id,
            "Reverse cycling did not wrap to the last bookmark.");
        collection.SetActive(third.Id);
        Require(collection.GetAdjacent(reverse: false)?.Id == first.Id,
            "Forward cycling did not wrap to the first bookmark.");
        Require(editPulses == editPulsesBeforeCycling,
            "Activating or cycling bookmarks emitted an authored edit pulse.");

        Require(collection.Update(second.Id, new BoardCameraPresence(75, 85, 3), markDirty: true),
            "Updating an existing bookmark camera was rejected.");
        // second is read directly after Update, so the check expects the existing view model to
        // change in place rather than be replaced.
        Require(editPulses == 4 && NearlyEqual(second.CenterX, 75) && NearlyEqual(second.ZoomScale, 3),
            "Updating a bookmark did not persist the new camera or emit one edit pulse.");
        // Passing the bookmark's current camera must return false and emit no pulse.
        Require(!collection.Update(second.Id, second.Camera, markDirty: true),
            "A no-op camera update was reported as authored work.");
        Require(editPulses == 4, "A no-op camera update emitted an edit pulse.");

        collection.BeginRename(second.Id);
        Require(second.IsRenaming, "Beginning a bookmark rename did not enter rename mode.");
        // The name carries padding and a bell control character. The expected "Renamed View"
        // requires trimming and removal of the control character, while the inner space is kept.
        Require(collection.CommitRename(second.Id, "  Renamed\u0007 View  ", markDirty: true),
            "A changed bookmark name was rejected.");
        Require(second.Name == "Renamed View" && editPulses == 5,
            "Bookmark rename normalization or authored edit accounting was incorrect.");

        collection.BeginRename(second.Id);
        second.RenameText = "Discard me";
        collection.CancelRename(second.Id);
        // Cancelling must restore RenameText to the stored name and leave the pulse count at 5.
        Require(!second.IsRenaming && second.RenameText == second.Name && editPulses == 5,
            "Cancelling rename changed persisted state or emitted an edit pulse.");
        Require(!collection.CommitRename(second.Id, second.Name, markDirty: true),
            "A no-op rename was reported as authored work.");

        Require(collection.Remove(second.Id, markDirty: true), "Removing an existing bookmark was rejected.");
        Require(editPulses == 6 && collection.Find(second.Id) is null,
            "Bookmark removal did not remove the stable ID or emit one edit pulse.");
        // The remaining bookmarks must keep their relative order, first then third.
        Require(collection.CaptureDtos().Select(dto => dto.Id)
            .SequenceEqual(new[] { first.Id, third.Id }),
            "Removing a bookmark disturbed the order of the remaining IDs.");

        collection.Clear(markDirty: true);
        Require(collection.Count == 0 && editPulses == 7,
            "Authored clear did not empty the collection and emit one edit pulse.");
    }

    /// <summary>
    /// Repeats the rules at board level. An authored add must set IsDirty and raise Edited once.
    /// Activation through cycling and board.Clear must do neither, and Clear must also empty the
    /// bookmarks.
    /// </summary>
    private static void VerifyBoardDirtyBoundary()
    {
        var board = new BoardViewModel(loadOutlinerUiPreferences: false);
        var editPulses = 0;
        board.Edited += () => editPulses++;

        var bookmark = RequireBookmark(board.ViewBookmarks.Add(
            new BoardCameraPresence(125, -225, 1.75), "Board state", markDirty: true));
        Require(board.IsDirty && editPulses == 1,
            "An authored bookmark did not dirty the board exactly once.");

        // IsDirty is reset by hand so the next step can show that activation does not set it
        // again.
        board.IsDirty = false;
        board.ViewBookmarks.SetActive(null);
        var cycled = RequireBookmark(board.ViewBookmarks.GetAdjacent(reverse: false));
        Require(cycled.Id == bookmark.Id,
            "Transient board cycling could not resolve the saved stable ID.");
        board.ViewBookmarks.SetActive(cycled.Id);
        Require(!board.IsDirty && editPulses == 1,
            "Bookmark activation dirtied the board or raised its Edited callback.");

        board.Clear();
        Require(board.ViewBookmarks.Count == 0 && !board.IsDirty && editPulses == 1,
            "Board clear retained bookmarks or treated load-time cleanup as authored work.");
    }

    private static void VerifyDtoRoundTripAndLoadNormalization()
    {
        var source = new BoardViewBookmarksViewModel(() => { });
        var first = RequireBookmark(source.Add(new BoardCameraPresence(12.5, -4.25, 0.75), "Wide", markDirty: false));
        var second = RequireBookmark(source.Add(new BoardCameraPresence(-88, 144, 4), "Close", markDirty: false));
        var document = new BoardDocument { ViewBookmarks = source.CaptureDtos() };

        var json = JsonSerializer.Serialize(document);
        var roundTrip = JsonSerializer.Deserialize<BoardDocument>(json)
            ?? throw new InvalidOperationException("The bookmark document JSON did not deserialize.");
        // The fixture leaves Version at the BoardDocument default, and the check expects 57 after
        // the round-trip.
        Require(roundTrip.Version == 57,
            "The bookmark JSON round-trip changed the document version.");
        Require(roundTrip.ViewBookmarks.Count == 2,
            "The bookmark JSON round-trip changed the collection count.");
        Require(roundTrip.ViewBookmarks[0].Id == first.Id && roundTrip.ViewBookmarks[1].Id == second.Id,
            "The bookmark JSON round-trip changed stable IDs or order.");
        // Only the first bookmark's name, centre and zoom are compared; the second is checked by
        // ID and position alone.
        Require(roundTrip.ViewBookmarks[0].Name == "Wide" &&
                NearlyEqual(roundTrip.ViewBookmarks[0].CenterX, 12.5) &&
                NearlyEqual(roundTrip.ViewBookmarks[0].CenterY, -4.25) &&
                NearlyEqual(roundTrip.ViewBookmarks[0].WorldToScreenScale, 0.75),
            "The bookmark JSON round-trip changed name, centre, or zoom.");

        // An explicit null ViewBookmarks must load as an empty collection. The callback throws, so
        // any edit pulse raised during Load fails the check.
        var legacyNull = JsonSerializer.Deserialize<BoardDocument>(
            "{\"Version\":57,\"ViewBookmarks\":null}")
            ?? throw new InvalidOperationException("The explicit-null bookmark fixture did not deserialize.");
        var nullLoaded = new BoardViewBookmarksViewModel(() =>
            throw new InvalidOperationException("Loading bookmark DTOs emitted an authored edit pulse."));
        nullLoaded.Load(legacyNull.ViewBookmarks);
        Require(nullLoaded.Count == 0,
            "An explicit-null bookmark collection did not normalize to empty.");

        var duplicateId = Guid.NewGuid();
        var loaded = nullLoaded;
        // Eight entries go in and exactly three must survive. The null entry, the repeated ID, the
        // NaN centre, zero zoom and the 1,000,000,001 coordinate must be dropped. The empty ID and
        // null name must be repaired, and the out-of-range zooms must be clamped.
        loaded.Load(new List<BoardDocument.ViewBookmarkDto>
        {
            null!,
            new BoardDocument.ViewBookmarkDto
            {
                Id = duplicateId,
                Name = "  First  ",
                CenterX = 1,
                CenterY = 2,
                WorldToScreenScale = 1
            },
            new BoardDocument.ViewBookmarkDto
            {
                Id = duplicateId,
                Name = "Duplicate",
                CenterX = 3,
                CenterY = 4,
                WorldToScreenScale = 2
            },
            new BoardDocument.ViewBookmarkDto
            {
                Id = Guid.Empty,
                Name = null!,
                CenterX = 5,
                CenterY = 6,
                WorldToScreenScale = 0.0001
            },
            new BoardDocument.ViewBookmarkDto
            {
                Id = Guid.NewGuid(),
                Name = new string('x', 120),
                CenterX = 7,
                CenterY = 8,
                WorldToScreenScale = 500
            },
            new BoardDocument.ViewBookmarkDto
            {
                Id = Guid.NewGuid(),
                Name = "NaN",
                CenterX = double.NaN,
                CenterY = 0,
                WorldToScreenScale = 1
            },
            new BoardDocument.ViewBookmarkDto
            {
                Id = Guid.NewGuid(),
                Name = "Zero zoom",
                CenterX = 0,
                CenterY = 0,
                WorldToScreenScale = 0
            },
            new BoardDocument.ViewBookmarkDto
            {
                Id = Guid.NewGuid(),
                Name = "Huge coordinate",
                CenterX = 1_000_000_001,
                CenterY = 0,
                WorldToScreenScale = 1
            }
        });

        Require(loaded.Count == 3, "Null, duplicate, or invalid bookmark DTOs were not filtered deterministically.");
        Require(loaded.Items[0].Id == duplicateId && loaded.Items[0].Name == "First",
            "The first stable ID or normalized name was not retained.");
        Require(loaded.Items[1].Id != Guid.Empty && loaded.Items[1].Name == "Bookmark 2",
            "An empty stable ID or empty name was not repaired.");
        // 0.0001 must rise to 0.005 and 500 must fall to 32, which makes 0.005 to 32 the zoom
        // range. The 120-character name must be cut to 80 characters.
        Require(NearlyEqual(loaded.Items[1].ZoomScale, 0.005),
            "A valid below-canvas zoom was not clamped to the minimum.");
        Require(loaded.Items[2].Name.Length == 80 &&
                NearlyEqual(loaded.Items[2].ZoomScale, 32),
            "Name or zoom maximum normalization was not enforced.");
        // Load must leave ActiveId null, so activation state is never restored from DTOs.
        Require(loaded.ActiveId is null, "Loading authored DTOs restored transient activation state.");

        // 69 entries are five over the cap. The first 64 in source order must be kept, Entry 0
        // through Entry 63, and a further Add must then return null.
        loaded.Load(Enumerable.Range(0, 69).Select(index =>
            new BoardDocument.ViewBookmarkDto
            {
                Id = Guid.NewGuid(),
                Name = $"Entry {index}",
                CenterX = index,
                CenterY = -index,
                WorldToScreenScale = 1
            }));
        Require(loaded.Count == 64,
            "Loading bookmarks did not enforce the maximum collection count.");
        Require(loaded.Items[0].Name == "Entry 0" && loaded.Items[^1].Name == "Entry 63",
            "Maximum-count normalization did not retain deterministic source order.");
        Require(loaded.Add(new BoardCameraPresence(0, 0, 1), null, markDirty: false) is null,
            "The authored collection accepted a bookmark beyond its maximum count.");
    }

    /// <summary>
    /// Applies a camera at 800×600, captures it, lays the canvas out again at 1440×900 and
    /// reapplies the capture. The centre and zoom must still match the original, so the stored
    /// camera cannot depend on viewport size. A NaN centre must then be refused with false.
    /// </summary>
    private static void VerifyCameraRoundTripAcrossViewportSizes()
    {
        var canvas = new BoardCanvas();
        var original = new BoardCameraPresence(12_345.625, -9_876.5, 2.75);

        LayoutCanvas(canvas, 800, 600);
        Require(canvas.ApplyCollaborationCamera(original, false),
            "Applying the initial bookmark camera was rejected.");
        RequireCamera(original, canvas.CaptureCollaborationCamera(), "initial viewport");
        var captured = canvas.CaptureCollaborationCamera();

        LayoutCanvas(canvas, 1440, 900);
        Require(canvas.ApplyCollaborationCamera(captured, false),
            "Reapplying the bookmark after a viewport resize was rejected.");
        RequireCamera(original, canvas.CaptureCollaborationCamera(), "resized viewport");
        Require(!canvas.ApplyCollaborationCamera(
                new BoardCameraPresence(double.NaN, 0, 1), false),
            "The camera API accepted a non-finite bookmark centre.");
    }

    /// <summary>
    /// Measure followed by Arrange gives the canvas a real ActualWidth and ActualHeight without a
    /// window. The check confirms the layout took the requested size.
    /// </summary>
    private static void LayoutCanvas(BoardCanvas canvas, double width, double height)
    {
        var size = new Size(width, height);
        canvas.Measure(size);
        canvas.Arrange(new Rect(new Point(0, 0), size));
        Require(NearlyEqual(canvas.ActualWidth, width) && NearlyEqual(canvas.ActualHeight, height),
            "The bookmark camera fixture did not receive the requested viewport size.");
    }

    /// <summary>
    /// Turns a null result from Add or GetAdjacent into a failure, so callers can use the bookmark
    /// directly.
    /// </summary>
    private static BoardViewBookmarkViewModel RequireBookmark(BoardViewBookmarkViewModel? bookmark)
    {
        return bookmark ?? throw new InvalidOperationException("A valid bookmark was unexpectedly rejected.");
    }

    private static void RequireCamera(BoardCameraPresence expected,
        BoardCameraPresence actual, string context)
    {
        Require(
            NearlyEqual(actual.CenterX, expected.CenterX) &&
            NearlyEqual(actual.CenterY, expected.CenterY) &&
            NearlyEqual(actual.WorldToScreenScale, expected.WorldToScreenScale),
            $"The {context} camera did not preserve exact world centre and zoom.");
    }

    /// <summary>
    /// Uses a relative tolerance of 1e-10, with the scale floored at 1 so that values near zero use
    /// an absolute 1e-10. Example: comparing 12,345.625 allows a difference of about 1.23e-6, while
    /// comparing 0.5 allows only 1e-10.
    /// </summary>
    private static bool NearlyEqual(double left, double right)
    {
        var tolerance = Math.Max(1, Math.Max(Math.Abs(left), Math.Abs(right))) * 1e-10;
        return Math.Abs(left - right) <= tolerance;
    }

    private static void Require(bool condition, string message)
    {
        if (!condition)
        {
            throw new InvalidOperationException(message);
        }
    }
}
