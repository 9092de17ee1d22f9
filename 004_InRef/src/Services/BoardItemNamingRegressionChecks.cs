/*
 * Runs runtime regression checks on how board items get names: numbered defaults, one board-wide
 * sequence per base name that ignores letter case and object kind, restore and deletion, very
 * large suffixes under a non-ASCII culture, editing visible content, placement drafts, Outliner
 * search, native clipboard paste, and document and history round trips. Run wraps each
 * verification in Check, which turns an exception thrown by Require into a failed entry on the
 * report. VerifyCoreNaming runs the four board-only checks directly, so the first failure
 * propagates to its caller. Checks build their own BoardViewModel or MainViewModel instances, and
 * CaptureDocument reaches non-public MainViewModel builders through reflection.
 */
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text.Json;
using System.Windows;
using InRef.Models;
using InRef.Systems.Boards.Application;
using InRef.ViewModels;

namespace InRef.Services;

internal static class BoardItemNamingRegressionChecks
{
    /// <summary>
    /// Each check runs in turn and adds one pass or fail entry to the returned report, so nine
    /// entries in all. Check catches failures, so a failing check does not stop the later ones.
    /// </summary>
    internal static RuntimeRegressionSmokeRunner.Report Run()
    {
        RuntimeRegressionSmokeRunner.Report report = new();
        Check(report, "NamingAllObjectKinds", VerifyAllObjectKinds);
        Check(report, "NamingBoardWideSequences", VerifyBoardWideSequences);
        Check(report, "NamingRestoreAndDeletion", VerifyRestoreAndDeletion);
        Check(report, "NamingBeyondThreeDigits", VerifyBeyondThreeDigits);
        Check(report, "NamingTextAndNoteEditing", VerifyTextAndNoteEditing);
        Check(report, "NamingPlacementDrafts", VerifyPlacementDrafts);
        Check(report, "NamingNoteContentSearch", VerifyNoteContentSearch);
        Check(report, "NamingNativeClipboardPaste", VerifyNativeClipboardPaste);
        Check(report, "NamingDocumentAndHistoryRoundTrip", VerifyDocumentAndHistoryRoundTrip);
        return report;
    }

    /// <summary>
    /// Unlike Run, nothing here catches exceptions. The first failing Require throws an
    /// InvalidOperationException to the caller, and the remaining checks are skipped.
    /// </summary>
    internal static void VerifyCoreNaming()
    {
        VerifyAllObjectKinds();
        VerifyBoardWideSequences();
        VerifyRestoreAndDeletion();
        VerifyBeyondThreeDigits();
    }

    // Every user-creatable board item participates in the one board-wide sequence.
    private static void VerifyAllObjectKinds()
    {
        // The baseline board collects one custom-named item per kind, so its names must share one
        // counter across kinds. expectedSequence tracks the number each one should get.
        BoardViewModel baseline = new();
        int expectedSequence = 0;
        foreach (ImageItemViewModel.BoardObjectKind kind in Enum.GetValues<ImageItemViewModel.BoardObjectKind>())
        {
            // A fresh board per kind means the default name starts at _001 whatever other kinds
            // were added before.
            BoardViewModel board = new();
            ImageItemViewModel first = Add(board, kind);
            ImageItemViewModel second = Add(board, kind);
            // The length test ensures some base text comes before the four-character "_001".
            Require(first.Name.EndsWith("_001", StringComparison.Ordinal) && first.Name.Length > 4,
                $"First {kind} did not receive a numbered name: '{first.Name}'.");
            // [..^3] drops only the three digits and keeps the base and underscore, so "Shape_001"
            // must be followed by "Shape_" + "002".
            Require(second.Name == first.Name[..^3] + "002",
                $"Second {kind} did not increment its default name: '{second.Name}'.");

            ImageItemViewModel custom = Add(baseline, kind, name: "Specimen");
            expectedSequence++;
            // For example, the third enum value must yield "Specimen_003", because the two earlier
            // kinds already took 001 and 002 on the baseline board.
            Require(custom.Name == $"Specimen_{expectedSequence:000}",
                $"Custom {kind} name did not share the board-wide sequence: '{custom.Name}'.");
            board.Clear();
        }

        // Distinctness is counted ignoring case, matching how the allocator detects collisions.
        Require(baseline.Items.Select(item => item.Name).Distinct(StringComparer.OrdinalIgnoreCase).Count() == baseline.Items.Count,
            "Different object kinds received duplicate custom names.");
        baseline.Clear();
    }

    // A new name may base itself on existing text, but it still owns the next global number.
    private static void VerifyBoardWideSequences()
    {
        BoardViewModel board = new();
        Require(Add(board, ImageItemViewModel.BoardObjectKind.Text).Name == "Text_001", "Text did not start at Text_001.");
        Require(Add(board, ImageItemViewModel.BoardObjectKind.Note).Name == "Note_001", "Note did not start at Note_001.");
        // The sequence is keyed by base name, not by kind. An image asking for "Text" collides
        // with the existing Text_001 and gets 002.
        Require(Add(board, ImageItemViewModel.BoardObjectKind.Image, name: "Text").Name == "Text_002",
            "A custom image name collided with the Text sequence.");
        // The comparison ignores case because only the number is being tested here. The lowercase
        // request "text" must still continue the same sequence to 003.
        Require(string.Equals(Add(board, ImageItemViewModel.BoardObjectKind.Shape, name: "text").Name, "Text_003", StringComparison.OrdinalIgnoreCase),
            "Name allocation did not detect a collision across letter case and object kinds.");

        ImageItemViewModel labeled = Add(board, ImageItemViewModel.BoardObjectKind.Text, name: "Reference plate");
        Require(labeled.Name == "Reference plate_001", "A custom label lost its text or initial suffix.");
        // Passing an already numbered name back in strips its suffix and takes the next number,
        // instead of producing "Reference plate_001_001".
        Require(Add(board, ImageItemViewModel.BoardObjectKind.Text, name: labeled.Name).Name == "Reference plate_002",
            "A copied numbered name received a nested suffix instead of the next number.");
        // A different kind requesting an older numbered name still continues from the highest
        // number in use, giving 003.
        Require(Add(board, ImageItemViewModel.BoardObjectKind.Note, name: "Reference plate_001").Name == "Reference plate_003",
            "Repeated copies did not continue the shared base-name sequence.");
        board.Clear();
    }

    // Restored names reserve their generated sequence, but the counter still advances after deletion.
    private static void VerifyRestoreAndDeletion()
    {
        BoardViewModel board = new();
        // restore: true makes Add pass autoAssignName false, so the authored names are kept
        // exactly, including lowercase and unnumbered ones.
        ImageItemViewModel restoredImage = Add(board, ImageItemViewModel.BoardObjectKind.Image, "text_009", restore: true);
        ImageItemViewModel restoredNote = Add(board, ImageItemViewModel.BoardObjectKind.Note, "Original project heading", restore: true);
        Require(restoredImage.Name == "text_009" && restoredNote.Name == "Original project heading",
            "Restoring a document changed its authored names.");

        ImageItemViewModel next = Add(board, ImageItemViewModel.BoardObjectKind.Text);
        // The restored "text_009" on an image reserves 9 for the Text base regardless of case and
        // kind, so the next default Text is 010.
        Require(next.Name == "Text_010", "A restored cross-kind name did not reserve its sequence number.");
        // The counter is not rolled back when the newest item is removed. Text_010 is gone, yet
        // the next Text must be 011.
        board.Remove(next, markDirty: false);
        Require(Add(board, ImageItemViewModel.BoardObjectKind.Text).Name == "Text_011",
            "Deleting the newest item reused its name in the same live board.");

        // The rename happens after the item was added. The next allocation must still see Note_027
        // and move past it to 028.
        restoredNote.Name = "Note_027";
        Require(Add(board, ImageItemViewModel.BoardObjectKind.Note).Name == "Note_028",
            "A renamed existing item was ignored by the next name allocation.");
        board.Clear();
    }

    // The counter is exact and culture-independent without imposing a display digit limit.
    private static void VerifyBeyondThreeDigits()
    {
        BoardViewModel board = new();
        CultureInfo previousCulture = CultureInfo.CurrentCulture;
        try
        {
            // Arabic-Indic digits have numeric value but are not ASCII digits.
            CultureInfo.CurrentCulture = CultureInfo.GetCultureInfo("ar-SA");
            // A shape restored as Text_999 reserves 999 for the Text base. The next Text must
            // widen to Text_1000 with ASCII digits, even though ar-SA is the current culture.
            Add(board, ImageItemViewModel.BoardObjectKind.Shape, name: "Text_999", restore: true);
            Require(Add(board, ImageItemViewModel.BoardObjectKind.Text).Name == "Text_1000",
                "The sequence did not grow beyond three ASCII digits under a different display culture.");
            Require(Add(board, ImageItemViewModel.BoardObjectKind.Text, name: "Text_1000").Name == "Text_1001",
                "Copying a four-digit name did not continue its original sequence.");

            // This suffix has 24 nines, far past the 19-digit range of a long. To produce the
            // expected value plus one, the allocator cannot rely on fixed-width integer parsing.
            Add(board, ImageItemViewModel.BoardObjectKind.Image, name: "Note_999999999999999999999999", restore: true);
            Require(Add(board, ImageItemViewModel.BoardObjectKind.Note).Name == "Note_1000000000000000000000000",
                "An unusually large restored suffix overflowed or reset the sequence.");
        }
        finally
        {
            // Restoring the culture in finally keeps ar-SA from leaking into later checks, even
            // when a Require throws.
            CultureInfo.CurrentCulture = previousCulture;
            board.Clear();
        }
    }

    private static void VerifyTextAndNoteEditing()
    {
        using MainViewModel vm = new(true, true);
        // The board is cleared first so numbering starts from an empty board.
        vm.Board.Clear();
        ImageItemViewModel text = vm.AddTextAtWorld(new Point(0, 0));
        ImageItemViewModel note = vm.AddNoteAtWorld(new Point(500, 0));
        Require(text.Name == "Text_001" && note.Name == "Note_001", "The actual Text and Note creation commands bypassed numbered naming.");
        // A new note shows "Note" as its visible heading while its object name is Note_001.
        Require(note.NoteTitleText == "Note", "A new note lost its initial visible placeholder.");

        // Only visible content changes here. The assertions after this require the names and the
        // next numbers to stay untouched.
        text.TextContent = "The visible text is independent of the object name.";
        note.NoteTitleText = "A heading with\nmultiple lines";
        Require(text.Name == "Text_001" && note.Name == "Note_001" && note.NoteTitleText == "A heading with\nmultiple lines",
            "Editing visible Text or Note content replaced its stable board name.");
        Require(vm.AddTextAtWorld(new Point(0, 300)).Name == "Text_002" && vm.AddNoteAtWorld(new Point(500, 300)).Name == "Note_002",
            "Editing visible content reset the next Text or Note number.");

        // The return value is nullable, so both results are checked for null. Only the numbering
        // pattern is asserted, not the base label.
        ImageItemViewModel? codeFirst = vm.AddCodeBlockAtWorld(new Point(0, 600), "print('first')", "python");
        ImageItemViewModel? codeSecond = vm.AddCodeBlockAtWorld(new Point(500, 600), "print('second')", "python");
        Require(codeFirst is not null && codeSecond is not null && codeFirst.Name.EndsWith("_001", StringComparison.Ordinal)
            && codeSecond.Name == codeFirst.Name[..^3] + "002", "Repeated code-block creation did not number its language-based label.");
    }

    // Application-installed draft names are still allocated from the canonical board sequence.
    private static void VerifyPlacementDrafts()
    {
        using MainViewModel vm = new(true, true);
        vm.Board.Clear();
        // Two rounds ensure the second commit of each draft gets _002, so a reused draft does not
        // keep its earlier allocation.
        for (int round = 1; round <= 2; round++)
        {
            Require(vm.BeginBoardItemPlacement(BoardItemPlacementKind.Note), "Note placement did not arm.");
            // The heading is set on the draft before committing. The placed note must keep that
            // heading while its name comes from the sequence.
            vm.PlacementDrafts.Note.NoteTitleText = "Draft note heading";
            ImageItemViewModel? placedNote = vm.CommitBoardItemPlacement(new Point(round * 500, 0));
            Require(placedNote?.Name == $"Note_{round:000}" && placedNote.NoteTitleText == "Draft note heading",
                "Applying a Note placement draft overwrote its generated name or visible heading.");

            Require(vm.BeginBoardItemPlacement(BoardItemPlacementKind.Group), "Group placement did not arm.");
            // The draft's custom Name becomes the base for numbering rather than being used
            // verbatim.
            vm.PlacementDrafts.Group.Name = "Project group";
            Require(vm.CommitBoardItemPlacement(new Point(round * 1000, 800))?.Name == $"Project group_{round:000}",
                "Applying a Group placement draft overwrote its custom numbered name.");
            // Folders share the same allocator, so asking for "Project folder" again in round two
            // yields _002.
            Require(vm.CreateOutlinerFolder(null, "Project folder")?.Name == $"Project folder_{round:000}",
                "Repeated named-folder creation bypassed the shared name allocator.");
        }
    }

    private static void VerifyNoteContentSearch()
    {
        // Outliner UI preferences are not loaded, so stored settings cannot change which rows
        // appear.
        BoardViewModel board = new(loadOutlinerUiPreferences: false);
        ImageItemViewModel note = Add(board, ImageItemViewModel.BoardObjectKind.Note);

        board.OutlinerSearchText = "cobalt orchard";
        // The search looks at note content, not names. A fresh note titled "Note" must not match.
        Require(board.OutlinerRows.Count == 0, "The initial note unexpectedly matched the content query.");
        note.NoteTitleText = "A cobalt orchard study";
        // The flush applies the pending Outliner update now, so OutlinerRows reflects the edit
        // before it is asserted.
        board.FlushOutlinerMutationForDiagnostics();
        Require(note.Name == "Note_001" && board.OutlinerRows.Count == 1 && board.OutlinerRows[0].Item.Id == note.Id,
            "Edited note text did not refresh the active Outliner search while keeping its numbered name.");
        note.NoteTitleText = "A completely different heading";
        board.FlushOutlinerMutationForDiagnostics();
        Require(board.OutlinerRows.Count == 0, "Removing note text left a stale Outliner search result.");
        board.Clear();
    }

    private static void VerifyNativeClipboardPaste()
    {
        using MainViewModel vm = new(true, true);
        vm.Board.Clear();
        ImageItemViewModel existingText = vm.AddTextAtWorld(new Point(0, 0));
        ImageItemViewModel sourceNote = vm.AddNoteAtWorld(new Point(500, 0));
        // The copied items carry the source Ids and names already on the board. The paste must
        // give them new identities and new numbers.
        List<MainViewModel.ClipboardItem> copiedItems =
        [
            new()
            {
                Id = existingText.Id,
                Kind = (byte)existingText.Kind,
                Name = existingText.Name,
                Text = "Copied text",
                W = 300,
                H = 100,
                Scale = 1,
                Opacity = 1
            },
            new()
            {
                Id = sourceNote.Id,
                Kind = (byte)sourceNote.Kind,
                Name = sourceNote.Name,
                NoteText = "Copied note heading",
                Text = "Copied note body",
                W = 320,
                H = 220,
                X = 500,
                Scale = 1,
                Opacity = 1
            }
        ];

        DataObject cut = new();
        // The payload is the JSON-serialized ClipboardItem list under the board-items format name.
        // The same data object is pasted twice.
        cut.SetData("InRef.BoardItems.v1", JsonSerializer.Serialize(copiedItems));
        // The async paste is blocked on synchronously so the checks after it see the finished
        // result.
        vm.PasteFromDataObjectAsync(cut, new Point(500, 500)).GetAwaiter().GetResult();
        vm.PasteFromDataObjectAsync(cut, new Point(1000, 1000)).GetAwaiter().GetResult();
        // Two originals plus two pastes of two items each gives six.
        Require(vm.Board.Items.Count == 6, "Two native pastes did not add all four copied objects.");
        // Each pasted copy takes the next number in its base sequence, so the set must contain no
        // "_001_001" style names and no duplicates.
        Require(vm.Board.Items.Select(item => item.Name).ToHashSet(StringComparer.OrdinalIgnoreCase)
            .SetEquals(["Text_001", "Text_002", "Text_003", "Note_001", "Note_002", "Note_003"]),
            "Native paste produced duplicate names or nested numeric suffixes.");
        Require(vm.Board.Items.Select(item => item.Id).Distinct().Count() == 6,
            "Native paste reused source object identities.");
        // For pasted notes, NoteText supplies the heading and Text supplies the body.
        Require(vm.Board.Items.Where(item => item.IsNote && item.Id != sourceNote.Id).All(item =>
                item.NoteTitleText == "Copied note heading" && item.TextContent == "Copied note body"),
            "Native note paste changed the visible heading or body while assigning a unique name.");

        DataObject legacy = new();
        // This legacy item has no NoteText and puts the heading in Name. The paste must keep that
        // heading visible while numbering the name as "Legacy copied heading_001".
        legacy.SetData("InRef.BoardItems.v1", JsonSerializer.Serialize(new[]
        {
            new MainViewModel.ClipboardItem
            {
                Kind = (byte)ImageItemViewModel.BoardObjectKind.Note,
                Name = "Legacy copied heading",
                Text = "Legacy copied body",
                W = 320,
                H = 220,
                Scale = 1,
                Opacity = 1
            }
        }));
        vm.PasteFromDataObjectAsync(legacy, new Point(1500, 1000)).GetAwaiter().GetResult();
        // Single throws if the numbered legacy note is missing or appears more than once, which
        // fails the check.
        ImageItemViewModel legacyNote = vm.Board.Items.Single(item => item.Name == "Legacy copied heading_001");
        Require(legacyNote.NoteTitleText == "Legacy copied heading" && legacyNote.TextContent == "Legacy copied body",
            "Legacy note paste replaced its heading or body while assigning a numbered name.");
    }

    private static void VerifyDocumentAndHistoryRoundTrip()
    {
        using MainViewModel vm = new(true, true);
        vm.Board.Clear();
        ImageItemViewModel note = vm.AddNoteAtWorld(new Point(0, 0));
        ImageItemViewModel text = vm.AddTextAtWorld(new Point(500, 0));
        note.NoteTitleText = "Saved visible heading";
        note.TextContent = "Saved note body";
        text.TextContent = "Saved visible text";

        // The exported document goes through JSON serialization and back, so the restore runs on
        // deserialized data rather than the in-memory object.
        BoardDocument exportedDocument = JsonSerializer.Deserialize<BoardDocument>(JsonSerializer.Serialize(
                CaptureDocument(vm, "BuildDocumentForPath", typeof(string), Path.Combine(Path.GetTempPath(), "inref-board-item-naming-smoke.inref"))))
            ?? throw new InvalidOperationException("The naming document JSON deserialized to null.");

        using (MainViewModel restored = new(true, true))
        {
            restored.ApplyHistoryDocument(exportedDocument, string.Empty, null, preserveActiveSecurityBoundary: false, rollbackDocument: null);
            VerifyRestoredContent(restored, note.Id, text.Id);
            // After restore, Note_001 and Text_001 are reserved, so new items must start at 002.
            Require(restored.AddNoteAtWorld(new Point(0, 400)).Name == "Note_002"
                && restored.AddTextAtWorld(new Point(500, 400)).Name == "Text_002",
                "Document restore did not reserve the original Text and Note names.");

            // The history document is built from the original view model's board, not from the
            // restored one.
            BoardDocument exportedHistory = CaptureDocument(vm, "BuildHistoryDocument", typeof(BoardViewModel), vm.Board);
            using MainViewModel historyRestored = new(true, true);
            historyRestored.ApplyHistoryDocument(exportedHistory, string.Empty, null, preserveActiveSecurityBoundary: false, rollbackDocument: null);
            VerifyRestoredContent(historyRestored, note.Id, text.Id);

            // This edits the exported document into the legacy shape, where Name holds the heading
            // and NoteText is null.
            BoardDocument.BoardItemDto legacy = exportedDocument.Items.Single(item => item.Id == note.Id);
            legacy.Name = "Legacy visible heading";
            legacy.NoteText = null;
            using MainViewModel legacyRestored = new(true, true);
            legacyRestored.ApplyHistoryDocument(exportedDocument, string.Empty, null, preserveActiveSecurityBoundary: false, rollbackDocument: null);
            ImageItemViewModel restoredLegacy = legacyRestored.Board.Items.Single(item => item.Id == note.Id);
            // With NoteText null, the restored heading must fall back to the authored Name while
            // the Name stays unnumbered.
            Require(restoredLegacy.Name == "Legacy visible heading" && restoredLegacy.NoteTitleText == "Legacy visible heading",
                "A legacy note lost its authored name or visible heading during restore.");
            // After restore the heading and name are separate, so editing the heading must leave
            // Name unchanged.
            restoredLegacy.NoteTitleText = "Edited legacy heading";
            Require(restoredLegacy.Name == "Legacy visible heading" && restoredLegacy.NoteTitleText == "Edited legacy heading",
                "Editing a restored legacy note changed its authored object name.");
        }
    }

    private static void VerifyRestoredContent(MainViewModel vm, Guid noteId, Guid textId)
    {
        // Single throws if an Id is missing or duplicated, which also catches restores that drop
        // or copy items.
        ImageItemViewModel restoredNote = vm.Board.Items.Single(item => item.Id == noteId);
        ImageItemViewModel restoredText = vm.Board.Items.Single(item => item.Id == textId);
        Require(restoredNote.Name == "Note_001" && restoredNote.NoteTitleText == "Saved visible heading"
            && restoredNote.TextContent == "Saved note body" && restoredText.Name == "Text_001"
            && restoredText.TextContent == "Saved visible text",
            "Document/history roundtrip changed object names or visible Text/Note content.");
    }

    private static BoardDocument CaptureDocument(MainViewModel vm, string methodName, Type argumentType, object argument)
    {
        // The lookup matches only a non-public instance method with exactly one parameter of
        // argumentType. If none exists, MissingMethodException is thrown.
        MethodInfo method = typeof(MainViewModel).GetMethod(
                methodName,
                BindingFlags.Instance | BindingFlags.NonPublic,
                binder: null,
                types: [argumentType],
                modifiers: null)
            ?? throw new MissingMethodException(typeof(MainViewModel).FullName, methodName);
        // A null or non-BoardDocument result becomes an InvalidOperationException. An exception
        // thrown inside the method arrives wrapped by reflection.
        return method.Invoke(vm, [argument]) as BoardDocument
            ?? throw new InvalidOperationException(methodName + " returned no document.");
    }

    private static ImageItemViewModel Add(
        BoardViewModel board,
        ImageItemViewModel.BoardObjectKind kind,
        string name = "",
        bool restore = false)
    {
        // The item has an empty path, a zero FileStamp and a 320×220 size. Kind and Name are set
        // before the board sees the item.
        ImageItemViewModel item = new(
            "",
            new FileStamp(0, 0),
            320,
            220,
            useTiles: false,
            isMissing: false,
            isUnsupported: false)
        {
            Kind = kind,
            Name = name
        };
        // markDirty is false throughout. autoAssignName is off only when simulating restore, so
        // the given name is kept as is.
        board.Add(item, markDirty: false, autoAssignName: !restore);
        return item;
    }

    private static void Check(RuntimeRegressionSmokeRunner.Report report, string name, Action check)
    {
        try
        {
            check();
            report.AddPass(name);
        }
        catch (Exception ex)
        {
            // GetBaseException unwraps nested exceptions, such as reflection's wrapper from
            // CaptureDocument, so the report shows the innermost message.
            report.AddFail(name, ex.GetBaseException().Message);
        }
    }

    private static void Require(bool condition, string message)
    {
        // Each failed condition throws its message, which ends the current check at that point.
        if (!condition)
        {
            throw new InvalidOperationException(message);
        }
    }
}
