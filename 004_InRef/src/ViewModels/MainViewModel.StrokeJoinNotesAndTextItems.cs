/*
 * Merges selected strokes into one stroke object, manages feedback-note commands and change
 * subscriptions, records gauge votes, and places text, code blocks, notes, flow boxes and tables
 * at world positions. JoinSelectedStrokes gathers each stroke's world paths and passes them to
 * CreateStrokeItemFromWorldPaths. Inside one bulk-load scope it then moves the originals'
 * children, notes and attached links onto the new item before removing the originals.
 * Feedback-note handlers record every note they subscribe to in _feedbackNotesObservedForDetails,
 * so unhooking and collection resets detach exactly those notes. The placement methods share
 * GetViewportAwarePlacementScale, which turns a wanted on-screen size into a world scale using
 * _lastViewport.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using InRef.Foundation;
using InRef.Models;
using InRef.Services;
using InRef.Systems.Boards.Application;

namespace InRef.ViewModels;

public sealed partial class MainViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Builds an unlocked stroke item at scale 1, rotation 0 and full opacity. Its position is the
    /// top-left of all points, and its size and local paths come from TryNormalizeStrokeLocalPaths.
    /// Style is copied from styleSource when one is given, otherwise from the current pen settings.
    /// It throws InvalidOperationException when normalization rejects the points, so callers pass
    /// paths they have already checked.
    /// </summary>
    private ImageItemViewModel CreateStrokeItemFromWorldPaths(
        IReadOnlyList<IReadOnlyList<Point>> pathsWorld,
        ImageItemViewModel? styleSource,
        int preferredZ)
    {
        // Null and empty paths are dropped first, so each inner Min below has at least one point
        // to read.
        var paths = pathsWorld
            .Where(path => path is not null && path.Count > 0)
            .Select(path => path.ToList())
            .ToList();
        if (!TryNormalizeStrokeLocalPaths(paths, out var localPaths, out _, out _, out var width, out var height))
            throw new InvalidOperationException("Cannot create a joined stroke from invalid points.");
        // The item is placed at the smallest X and Y over every path, which the local paths are
        // presumably measured from.
        double minWorldX = paths.Min(path => path.Min(p => p.X));
        double minWorldY = paths.Min(path => path.Min(p => p.Y));
        var item = new ImageItemViewModel("", new FileStamp(0, 0), width, height, false, false, false)
        {
            Kind = ImageItemViewModel.BoardObjectKind.Stroke,
            Name = "Joined Stroke",
            X = minWorldX,
            Y = minWorldY,
            Z = preferredZ,
            Scale = 1,
            Rotation = 0,
            Opacity = 1,
            Locked = false
        };
        item.SetStrokeLocalPaths(localPaths);
        item.StrokeColorArgb = styleSource?.StrokeColorArgb ?? PenColorArgb;
        item.SetStrokeGradient(styleSource?.StrokeGradientArgb ?? ActivePenGradientArgb);
        // The new item has Scale 1, so the source's scale is baked into the width to keep the same
        // visible thickness. For example, a width of 4 at scale 2.5 becomes 10.
        item.StrokeWidthPx = styleSource is not null ? styleSource.StrokeWidthPx * styleSource.Scale : PenWidthPx;
        item.StrokeSmoothing = styleSource?.StrokeSmoothing ?? PenSmoothing;
        // With no style source, the ink kind follows the pen's highlighter toggle.
        item.StrokeInkKind = styleSource?.StrokeInkKind ?? (PenHighlighter
            ? ImageItemViewModel.PenStrokeInkKind.Highlighter
            : ImageItemViewModel.PenStrokeInkKind.Pen);
        item.StrokeStraightLine = false;
        return item;
    }

    /// <summary>
    /// Wraps a single point list as a one-path stroke.
    /// </summary>
    private ImageItemViewModel CreateStrokeItemFromWorldPoints(IReadOnlyList<Point> ptsWorld, ImageItemViewModel? styleSource, int preferredZ)
        => CreateStrokeItemFromWorldPaths(new[] { ptsWorld }, styleSource, preferredZ);
    /// <summary>
    /// Replaces the selected strokes with one joined stroke. Unless the keep-originals preference
    /// is set, it also removes the originals and retargets everything attached to them. The joined
    /// stroke ends up as the only selected item, and the join is recorded between two history
    /// commits.
    /// </summary>
    private void JoinSelectedStrokes()
    {
        if (!CanJoinSelectedStrokes()) return;
        // Capture the source strokes before touching the board, then replace them with one selected item.
        var selectedStrokes = Board.Items.Where(i => i.IsSelected && i.Kind == ImageItemViewModel.BoardObjectKind.Stroke && !i.Locked).ToList();
        // Every selected item must be an unlocked stroke, and there must be at least two. For
        // example, three selected items with one locked stroke give a count of 2 against a
        // selection count of 3, so the join is refused.
        if (selectedStrokes.Count < 2 || selectedStrokes.Count != Board.SelectionCount) return;

        // The primary selection supplies the style if it is one of the strokes; otherwise the
        // stroke with the highest Z is used.
        var primary = Board.SelectedItem;
        var styleSource = primary is not null && selectedStrokes.Contains(primary)
            ? primary
            : selectedStrokes.OrderByDescending(i => i.Z).First();
        var joinedPaths = new List<IReadOnlyList<Point>>();
        foreach (var stroke in selectedStrokes)
        {
            // If any one stroke yields no world paths, the whole join stops before anything on the
            // board changes.
            if (!TryGetStrokeWorldPaths(stroke, out var worldPaths) || worldPaths.Count == 0)
            {
                ShowTransientStatus("Selected strokes could not be joined.", 2600);
                return;
            }
            foreach (var path in worldPaths)
            {
                if (path.Count > 0)
                    joinedPaths.Add(path);
            }
        }
        if (joinedPaths.Count == 0)
        {
            ShowTransientStatus("Selected strokes could not be joined.", 2600);
            return;
        }
        // The joined stroke takes the highest Z among the originals, so it stays above whatever
        // they were above.
        int topZ = selectedStrokes.Max(i => i.Z);
        var joined = CreateStrokeItemFromWorldPaths(joinedPaths, styleSource, topZ);
        // Overrides the "Joined Stroke" name set by the factory method.
        joined.Name = "Stroke";
        joined.Opacity = styleSource.Opacity;
        // A parent is kept only when all originals share it. Strokes under two different parents
        // give two distinct ids, so the joined stroke gets no parent. The folder is handled the
        // same way below.
        var parentIds = selectedStrokes.Select(i => i.ParentId).Distinct().ToList();
        joined.ParentId = parentIds.Count == 1 ? parentIds[0] : null;
        var folderIds = selectedStrokes.Select(i => i.FolderId).Distinct().ToList();
        joined.FolderId = folderIds.Count == 1 ? folderIds[0] : null;
        bool keepOriginals = false;
        // If the preference cannot be read, the originals are removed as if the preference were
        // off.
        try { keepOriginals = UserPreferencesService.Current.PenKeepOriginalsOnJoin; } catch { keepOriginals = false; }
        // Committing history before the bulk changes and again after them keeps the join apart
        // from any gesture that was already in progress.
        CommitBoardGestureHistory();
        // The add, the retargeting and the removals all happen inside one bulk-load scope. The
        // primary selection is set only after the scope ends.
        using (Board.BeginBulkLoad(false, true))
        {
            Board.Add(joined, false, true);
            if (!keepOriginals)
            {
                // Source ids are collected into a set for lookups. The query that reparents
                // children is copied with ToArray before any ParentId changes.
                var sourceIds = selectedStrokes.Select(item => item.Id).ToHashSet();
                // Keep every child, note and link of the originals attached to the new object.
                foreach (var attachment in Board.Items
                    .Where(item => !sourceIds.Contains(item.Id) && item.ParentId is Guid parent && sourceIds.Contains(parent))
                    .ToArray())
                    attachment.ParentId = joined.Id;
                // Feedback notes pinned to any original move to the joined stroke.
                foreach (var note in Board.FeedbackNotes.Where(note => note.ParentItemId is Guid parent && sourceIds.Contains(parent)))
                    note.ParentItemId = joined.Id;
                // Only link ends marked as attached are moved; unattached ends keep their ids.
                foreach (var link in Board.Links)
                {
                    if (link.FromIsAttached && sourceIds.Contains(link.FromId)) link.FromId = joined.Id;
                    if (link.ToIsAttached && sourceIds.Contains(link.ToId)) link.ToId = joined.Id;
                }
                // The originals are removed only after every reference has moved, so no child,
                // note or link is left pointing at a removed id.
                foreach (var item in selectedStrokes)
                    Board.Remove(item, false);
            }
            Board.ClearSelection();
            joined.IsSelected = true;
        }
        Board.SetPrimarySelection(joined);
        Board.MarkDirtyAndEdited();
        CommitBoardGestureHistory();
        PreferSelectionDetails();
        ShowTransientStatus(keepOriginals
            ? $"Created joined stroke object from {selectedStrokes.Count} strokes."
            : $"Joined {selectedStrokes.Count} strokes into one object.", 2600);
    }

    /// <summary>
    /// The command is created on first access. It can execute only while the note is still in the
    /// board's collection.
    /// </summary>
    public RelayCommand<BoardFeedbackNoteViewModel> ToggleFeedbackNoteResolvedCommand
        => _toggleFeedbackNoteResolvedCommand ??= new RelayCommand<BoardFeedbackNoteViewModel>(ToggleFeedbackNoteResolved, IsCurrentFeedbackNote);

    public RelayCommand<BoardFeedbackNoteViewModel> DeleteFeedbackNoteCommand
        => _deleteFeedbackNoteCommand ??= new RelayCommand<BoardFeedbackNoteViewModel>(DeleteFeedbackNote, IsCurrentFeedbackNote);

    /// <summary>
    /// Returns null without creating anything when either coordinate is NaN or infinite. The note
    /// is authored by the current identity and starts unassigned.
    /// </summary>
    public BoardFeedbackNoteViewModel? CreateFeedbackNoteAt(Point world, string body = "")
    {
        if (!double.IsFinite(world.X) || !double.IsFinite(world.Y))
            return null;

        var note = Board.CreateFeedbackNote(world.X, world.Y, body, ResolveCurrentBoardNoteIdentity(), BoardNoteIdentity.Unassigned);
        PreferFeedbackNoteDetails(note);
        StatusText = "Added feedback at the board position.";
        ShowTransientStatus(StatusText, 2200);
        RefreshFeedbackNoteCommands();
        return note;
    }

    /// <summary>
    /// Passing null clears the selected note and only refreshes the inspector bindings. A real note
    /// also brings the selection details forward.
    /// </summary>
    public void PreferFeedbackNoteDetails(BoardFeedbackNoteViewModel? note)
    {
        Board.SelectFeedbackNote(note);
        if (note is not null)
            PreferSelectionDetails();
        else
            RaiseDetailsInspectorBindings();
        RefreshFeedbackNoteCommands();
    }

    /// <summary>
    /// Commands can be invoked with a note that has since been removed, so the handler checks
    /// membership again before acting.
    /// </summary>
    private void ToggleFeedbackNoteResolved(BoardFeedbackNoteViewModel note)
    {
        if (!IsCurrentFeedbackNote(note))
            return;

        // The status text reads IsResolved after the toggle, so it describes the new state.
        Board.SetFeedbackNoteResolved(note, !note.IsResolved, ResolveCurrentBoardNoteIdentity());
        StatusText = note.IsResolved ? "Feedback resolved." : "Feedback reopened.";
        ShowTransientStatus(StatusText, 2200);
        RaiseDetailsInspectorBindings();
        RefreshFeedbackNoteCommands();
    }

    private void DeleteFeedbackNote(BoardFeedbackNoteViewModel note)
    {
        if (!IsCurrentFeedbackNote(note))
            return;

        Board.RemoveFeedbackNote(note, true);
        StatusText = "Feedback deleted. Undo is available.";
        ShowTransientStatus(StatusText, 2200);
        RaiseDetailsInspectorBindings();
        RefreshFeedbackNoteCommands();
    }

    /// <summary>
    /// Membership uses reference identity, so an equal but different note instance does not count.
    /// </summary>
    private bool IsCurrentFeedbackNote(BoardFeedbackNoteViewModel? note)
        => note is not null && Board.FeedbackNotes.Any(candidate => ReferenceEquals(candidate, note));

    /// <summary>
    /// DeleteSelectedCommand is refreshed too, because its availability can depend on the selected
    /// note.
    /// </summary>
    private void RefreshFeedbackNoteCommands()
    {
        _toggleFeedbackNoteResolvedCommand?.RaiseCanExecuteChanged();
        _deleteFeedbackNoteCommand?.RaiseCanExecuteChanged();
        DeleteSelectedCommand.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// Subscribes to collection changes and to every note already present, so edits to notes that
    /// existed before hooking also reach the inspector.
    /// </summary>
    private void HookFeedbackNoteDetails(BoardViewModel board)
    {
        ((INotifyCollectionChanged)board.FeedbackNotes).CollectionChanged += OnFeedbackNotesForDetailsChanged;
        foreach (var note in board.FeedbackNotes)
            ObserveFeedbackNoteForDetails(note);
    }

    /// <summary>
    /// Detaches from the tracked set rather than board.FeedbackNotes, so notes that already left
    /// the collection are unsubscribed as well.
    /// </summary>
    private void UnhookFeedbackNoteDetails(BoardViewModel board)
    {
        ((INotifyCollectionChanged)board.FeedbackNotes).CollectionChanged -= OnFeedbackNotesForDetailsChanged;
        foreach (var note in _feedbackNotesObservedForDetails)
            note.PropertyChanged -= OnFeedbackNoteForDetailsPropertyChanged;
        _feedbackNotesObservedForDetails.Clear();
    }

    /// <summary>
    /// HashSet.Add returns false for a note already tracked, which stops a second PropertyChanged
    /// subscription.
    /// </summary>
    private void ObserveFeedbackNoteForDetails(BoardFeedbackNoteViewModel note)
    {
        if (!_feedbackNotesObservedForDetails.Add(note))
            return;
        note.PropertyChanged += OnFeedbackNoteForDetailsPropertyChanged;
    }

    private void OnFeedbackNotesForDetailsChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        // A Reset event carries no OldItems, so every tracked note is detached and the current
        // collection is observed again from scratch.
        if (e.Action == NotifyCollectionChangedAction.Reset)
        {
            foreach (var note in _feedbackNotesObservedForDetails)
                note.PropertyChanged -= OnFeedbackNoteForDetailsPropertyChanged;
            _feedbackNotesObservedForDetails.Clear();
            foreach (var note in Board.FeedbackNotes)
                ObserveFeedbackNoteForDetails(note);
        }
        else
        {
            // Removed notes are detached before added ones are observed. A note that appears in
            // both lists, as in a move, ends with exactly one subscription.
            foreach (var note in e.OldItems?.OfType<BoardFeedbackNoteViewModel>() ?? Enumerable.Empty<BoardFeedbackNoteViewModel>())
            {
                note.PropertyChanged -= OnFeedbackNoteForDetailsPropertyChanged;
                _feedbackNotesObservedForDetails.Remove(note);
            }

            foreach (var note in e.NewItems?.OfType<BoardFeedbackNoteViewModel>() ?? Enumerable.Empty<BoardFeedbackNoteViewModel>())
                ObserveFeedbackNoteForDetails(note);
        }

        RefreshFeedbackNoteCommands();
        RaiseDetailsInspectorBindings();
    }

    /// <summary>
    /// Only changes to the currently selected note, and only to the listed properties, refresh the
    /// inspector.
    /// </summary>
    private void OnFeedbackNoteForDetailsPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (!ReferenceEquals(sender, Board.SelectedFeedbackNote))
            return;
        if (e.PropertyName is nameof(BoardFeedbackNoteViewModel.Body) or nameof(BoardFeedbackNoteViewModel.IsResolved)
            or nameof(BoardFeedbackNoteViewModel.AssigneeUserId) or nameof(BoardFeedbackNoteViewModel.AssigneeEmail)
            or nameof(BoardFeedbackNoteViewModel.AssigneeDisplayName))
            RaiseDetailsInspectorBindings();
    }

    /// <summary>
    /// A signed-in session supplies the identity, using AccountId when UserId is blank. Otherwise a
    /// local identity is built from the operating-system user name.
    /// </summary>
    internal static BoardNoteIdentity ResolveCurrentBoardNoteIdentity()
    {
        var session = InRef.Services.Auth.AuthSessionCoordinator.CurrentSession;
        if (session?.IsAuthenticated == true)
        {
            var userId = string.IsNullOrWhiteSpace(session.UserId) ? session.AccountId : session.UserId;
            return new BoardNoteIdentity(userId, session.Email, session.DisplayName);
        }
        return BoardNoteIdentity.Local(Environment.UserName);
    }

    /// <summary>
    /// The voter id has a "user:" prefix when the identity has a user id. Otherwise it falls back
    /// to "local:" plus this client instance's id, so each local client votes separately.
    /// </summary>
    internal (string Id, string Name) CurrentGaugeVoter
    {
        get
        {
            var identity = ResolveCurrentBoardNoteIdentity();
            return (string.IsNullOrWhiteSpace(identity.UserId) ? "local:" + _collaborationClientInstanceId : "user:" + identity.UserId, identity.EffectiveDisplayName);
        }
    }

    /// <summary>
    /// Any pending model placement is cancelled before the placement controller starts a gauge
    /// placement with the chosen style.
    /// </summary>
    public bool BeginGaugePlacement(ImageItemViewModel.GaugeStyleKind style)
    {
        CancelPendingModelPlacementPreparation(false);
        return BoardItemPlacementController.Begin(new BoardItemPlacementRequest(BoardItemPlacementKind.Gauge, default, null, null, null, null, null, null, null, default, style));
    }

    /// <summary>
    /// The gauge is 340 by 180 and centred on the point. The offsets 170 and 90 are half of each
    /// size, times the scale; at scale 0.5, X is the centre's X minus 85.
    /// </summary>
    internal ImageItemViewModel AddGaugeAtWorld(Point centerWorld, ImageItemViewModel.GaugeStyleKind style)
    {
        double placementScale = GetViewportAwarePlacementScale(1.0, minimumProjectedScale: 0.5, maximumProjectedScale: 2.0);
        var gauge = new ImageItemViewModel(string.Empty, new FileStamp(0, 0), 340, 180, false, false, false)
        {
            Kind = ImageItemViewModel.BoardObjectKind.Gauge,
            GaugeStyle = style,
            Name = ImageItemViewModel.GaugeStyleName(style) + " gauge",
            X = centerWorld.X - 170 * placementScale,
            Y = centerWorld.Y - 90 * placementScale,
            Scale = placementScale,
            Z = Board.NextZ()
        };
        Board.AddAndSelect(gauge);
        PreferSelectionDetails();
        StatusText = "Gauge added — click your rating row to add your vote";
        return gauge;
    }

    /// <summary>
    /// Returns false for a null item, a non-gauge, an item not on the board, or an item whose
    /// hierarchy is locked. Otherwise it stores the current voter's vote after passing the value
    /// through GaugeInputValue.
    /// </summary>
    public bool SetGaugeValue(ImageItemViewModel item, double value)
    {
        if (item?.IsGauge != true || !Board.Items.Contains(item) || Board.IsCanvasHierarchyEffectivelyLocked(item))
            return false;
        var voter = CurrentGaugeVoter;
        item.SetGaugeVote(voter.Id, voter.Name, item.GaugeInputValue(value));
        StatusText = $"{voter.Name}: {item.GaugeInputValue(value):P0} · {item.GaugeSummary}";
        return true;
    }

    /// <summary>
    /// A voter who has not voted yet reads as 0.5.
    /// </summary>
    internal double CurrentGaugeValue(ImageItemViewModel item)
        => item.GaugeVotes.TryGetValue(CurrentGaugeVoter.Id, out var vote) ? vote.Value : 0.5;

    /// <summary>
    /// Without a recorded viewport, the origin is used as the centre.
    /// </summary>
    private Point GetViewportCenterWorld()
    {
        Rect? visibleWorldRect = _lastViewport?.VisibleWorldRect;
        if (visibleWorldRect is null)
            return new Point(0, 0);
        return new Point(
            visibleWorldRect.Value.Left + visibleWorldRect.Value.Width * 0.5,
            visibleWorldRect.Value.Top + visibleWorldRect.Value.Height * 0.5);
    }

    /// <summary>
    /// Converts a wanted on-screen scale into a world scale by dividing by the viewport's
    /// world-to-screen factor. The on-screen result is clamped to the minimum and maximum, and the
    /// world scale to 0.01 through 100. For example, a factor of 0.25 with target 1 gives 4, which
    /// shows at 1. A factor of 0.001 gives 1000, which is clamped to 100; the retry for the 0.5
    /// minimum also clamps to 100, so 100 is returned.
    /// </summary>
    internal double GetViewportAwarePlacementScale(
        double targetScreenScale = 1.0,
        double minimumProjectedScale = 0.5,
        double maximumProjectedScale = 2.0)
    {
        double worldToScreenScale = _lastViewport?.WorldToScreenScale ?? 1.0;
        // A non-finite, zero, negative or near-zero factor returns 1.0 rather than dividing by it.
        if (double.IsNaN(worldToScreenScale) || double.IsInfinity(worldToScreenScale) || worldToScreenScale <= 0.0001)
            return 1.0;
        // Invalid bounds fall back to 0.5 and 2.0. The maximum is never allowed below the minimum.
        double safeMinimum = double.IsFinite(minimumProjectedScale) ? Math.Max(0.01, minimumProjectedScale) : 0.5;
        double safeMaximum = double.IsFinite(maximumProjectedScale)
            ? Math.Max(safeMinimum, maximumProjectedScale)
            : Math.Max(safeMinimum, 2.0);
        double safeTarget = double.IsFinite(targetScreenScale) ? targetScreenScale : 1.0;
        double clampedProjectedScale = Math.Clamp(safeTarget, safeMinimum, safeMaximum);
        double placementScale = Math.Clamp(clampedProjectedScale / worldToScreenScale, 0.01, 100.0);
        // Re-apply the projected-scale bounds after the world-scale clamp.
        double projectedScale = placementScale * worldToScreenScale;
        if (projectedScale < safeMinimum)
            placementScale = Math.Clamp(safeMinimum / worldToScreenScale, 0.01, 100.0);
        else if (projectedScale > safeMaximum)
            placementScale = Math.Clamp(safeMaximum / worldToScreenScale, 0.01, 100.0);
        return placementScale;
    }

    /// <summary>
    /// Packs a brush colour from the application resources as A, R, G, B bytes from high to low.
    /// For example, A 0xFF, R 0x10, G 0x20, B 0x30 gives 0xFF102030. A missing resource, a
    /// non-solid brush or an exception returns the fallback.
    /// </summary>
    private static uint GetCurrentThemeArgb(string resourceKey, uint fallbackArgb)
    {
        try
        {
            if (System.Windows.Application.Current?.Resources[resourceKey] is System.Windows.Media.SolidColorBrush brush)
            {
                var color = brush.Color;
                return ((uint)color.A << 24) | ((uint)color.R << 16) | ((uint)color.G << 8) | color.B;
            }
        }
        catch
        {
            // Keep a safe fallback when the resource cannot be read.
        }
        return fallbackArgb;
    }

    /// <summary>
    /// Builds the text item through TextPlacementStyle, using the viewport-aware scale and the next
    /// Z.
    /// </summary>
    public ImageItemViewModel AddTextAtWorld(Point centerWorld)
    {
        var scale = GetViewportAwarePlacementScale(minimumProjectedScale: 0.5, maximumProjectedScale: 2.0);
        var textItem = InRef.Systems.Boards.Application.TextPlacementStyle.CreateBoardItem(this, centerWorld, scale, Board.NextZ());
        Board.AddAndSelect(textItem);
        PreferSelectionDetails();
        StatusText = "Text: type to edit";
        return textItem;
    }

    /// <summary>
    /// Returns null if the board refuses one more item. Otherwise it sizes a left-aligned,
    /// fixed-size text item to the code and centres it on the point.
    /// </summary>
    public ImageItemViewModel? AddCodeBlockAtWorld(Point centerWorld, string source, string? language)
    {
        if (!EnsureCanCreateBoardItems(1, "paste a code block"))
            return null;

        var code = source ?? string.Empty;
        string normalizedLanguage = CodeSyntaxHighlighter.NormalizeLanguage(language);
        string displayLanguage = CodeSyntaxHighlighter.GetDisplayName(normalizedLanguage);
        // CRLF is turned into LF first and lone CR after, so every line-ending style splits into
        // the same lines.
        var lines = code.Replace("\r\n", "\n", StringComparison.Ordinal)
            .Replace('\r', '\n')
            .Split('\n');
        // Tabs count as four characters when measuring the longest line.
        var longestLine = lines.Length == 0 ? 0 : lines.Max(line => ExpandCodeTabs(line).Length);
        // Size the block to its text, within fixed minimum and maximum bounds.
        int width = Math.Clamp(88 + longestLine * 8, 420, 1200);
        // For example, a longest line of 40 characters gives 88 + 320 = 408, raised to 420. Ten
        // lines give 76 + 210 = 286 for the height.
        int height = Math.Clamp(76 + Math.Max(1, lines.Length) * 21, 180, 900);
        var placementScale = GetViewportAwarePlacementScale(minimumProjectedScale: 0.5, maximumProjectedScale: 2.0);
        // The block is centred using half its width and height times the placement scale.
        var codeBlock = new ImageItemViewModel(string.Empty, new FileStamp(0, 0), width, height, false, false, false)
        {
            Kind = ImageItemViewModel.BoardObjectKind.Text,
            Name = displayLanguage + " code",
            X = centerWorld.X - width * placementScale * 0.5,
            Y = centerWorld.Y - height * placementScale * 0.5,
            Z = Board.NextZ(),
            Scale = placementScale,
            TextSize = 15,
            TextAlignment = TextAlignment.Left,
            TextAutoSize = false,
            TextBoxEnabled = false,
            TextFontFamilyName = ResolveCodeFontFamilyName(),
            TextColorArgb = 0xFFD4D4D4
        };
        codeBlock.TextContent = code;
        codeBlock.CodeLanguage = normalizedLanguage;
        codeBlock.IsCodeBlock = true;
        codeBlock.TextHyperlinks = Array.Empty<TextHyperlinkSpan>();
        Board.AddAndSelect(codeBlock);
        PreferSelectionDetails();
        string status = "Pasted " + displayLanguage + " code block";
        StatusText = status;
        ShowTransientStatus(status, 2200);
        return codeBlock;
    }

    /// <summary>
    /// Returns the first installed font from a fixed list of monospace families, matched
    /// case-insensitively and returned with the installed spelling. Segoe UI is used when none is
    /// found.
    /// </summary>
    private static string ResolveCodeFontFamilyName()
    {
        string[] preferred = { "Cascadia Mono", "Cascadia Code", "Consolas" };
        foreach (var name in preferred)
        {
            var match = FontFamilyCatalog.InstalledFamilyNames
                .FirstOrDefault(family => string.Equals(family, name, StringComparison.OrdinalIgnoreCase));
            if (!string.IsNullOrWhiteSpace(match))
                return match;
        }
        return "Segoe UI";
    }

    private static string ExpandCodeTabs(string value) => value.Replace("\t", "    ", StringComparison.Ordinal);

    /// <summary>
    /// Creates a 320-wide note with auto-fitting, centred text, then adds and selects it.
    /// </summary>
    public ImageItemViewModel AddNoteAtWorld(Point centerWorld)
    {
        var placementScale = GetViewportAwarePlacementScale(minimumProjectedScale: 0.5, maximumProjectedScale: 2.0);
        var note = new ImageItemViewModel("", new FileStamp(0, 0), 320, 220, false, false, false)
        {
            Kind = ImageItemViewModel.BoardObjectKind.Note,
            Name = "",
            NoteText = "Note",
            X = centerWorld.X - 320 * placementScale * 0.5,
            Y = centerWorld.Y - LinkedFolderTileWorldSize * placementScale * 0.5,
            Scale = placementScale,
            Z = Board.NextZ()
        };

        note.TintArgb = 0xFFFFF59D;
        note.TextContent = string.Empty;
        note.TextSize = AssetPackTitleHeight;
        note.TextAlignment = TextAlignment.Center;
        note.NoteVerticalAlignment = VerticalAlignment.Center;
        note.NoteAutoFitText = true;

        Board.AddAndSelect(note);
        StatusText = "Note: type to edit";
        return note;
    }

    /// <summary>
    /// Reuses the rectangle shape placement, then replaces its text, size, alignment and status
    /// message.
    /// </summary>
    public ImageItemViewModel AddFlowBoxAtWorld(Point centerWorld)
    {
        var flowBox = AddShapeAtWorld(centerWorld, ImageItemViewModel.ShapePresetKind.Rectangle);
        flowBox.TextContent = "Step";
        flowBox.TextSize = 22;
        flowBox.TextAlignment = TextAlignment.Center;
        StatusText = "Shape: type to edit; use the Arrow tool to connect it";
        return flowBox;
    }

    /// <summary>
    /// The default is a 3 by 3 table whose header row is Name, Status and Owner, with the other six
    /// cells empty.
    /// </summary>
    public ImageItemViewModel AddTableAtWorld(Point centerWorld)
        => AddTableAtWorld(centerWorld, 3, 3, new[] { "Name", "Status", "Owner", "", "", "", "", "", "" }, true);

    /// <summary>
    /// Row and column counts are clamped, and the pixel size follows from them. The scale is then
    /// reduced so the table shows at no more than about 1000 pixels wide and 680 high.
    /// </summary>
    public ImageItemViewModel AddTableAtWorld(Point centerWorld, int rowCount, int columnCount, IEnumerable<string> cells, bool hasHeaderRow)
    {
        rowCount = Math.Clamp(rowCount, 1, 200);
        columnCount = Math.Clamp(columnCount, 1, 50);
        int pixelWidth = Math.Clamp(columnCount * 150, 320, 7500);
        int pixelHeight = Math.Clamp(rowCount * 38, 76, 7600);
        double scale = GetViewportAwarePlacementScale(minimumProjectedScale: 0.5, maximumProjectedScale: 2.0);
        double screenScale = Math.Max(0.001, _lastViewport?.WorldToScreenScale ?? 1.0);
        double projectedWidth = pixelWidth * scale * screenScale;
        double projectedHeight = pixelHeight * scale * screenScale;
        // For example, 10 columns and 40 rows give 1500 by 1520 pixels. At scale 1 and factor 1,
        // the width reduces the scale to about 0.667, and the height, 1013 at that scale, reduces
        // it further to about 0.447.
        if (projectedWidth > 1000.0) scale *= 1000.0 / projectedWidth;
        if (projectedHeight * (projectedWidth > 1000.0 ? 1000.0 / projectedWidth : 1.0) > 680.0)
            scale *= 680.0 / Math.Max(1.0, pixelHeight * scale * screenScale);
        // The fitting steps can push the scale outside the usual world-scale range, so it is
        // clamped again.
        scale = Math.Clamp(scale, 0.01, 100.0);
        var table = new ImageItemViewModel("", new FileStamp(0, 0), pixelWidth, pixelHeight, false, false, false)
        {
            Kind = ImageItemViewModel.BoardObjectKind.Table,
            X = centerWorld.X - pixelWidth * scale * 0.5,
            Y = centerWorld.Y - pixelHeight * scale * 0.5,
            Z = Board.NextZ(),
            Scale = scale
        };
        // Cell data is applied after construction, using the clamped counts.
        table.SetTableData(rowCount, columnCount, cells, hasHeaderRow);
        Board.AddAndSelect(table);
        PreferSelectionDetails();
        StatusText = "Table added — double-click a cell to edit";
        return table;
    }
}
