/*
 * Routes property-change notifications from board items and feedback notes to the board's indices,
 * outliner, selection presentation and dirty tracking. It also owns the feedback-note list and
 * hosts the size-normalize and arrange commands for selected canvas roots. The item handler checks
 * the property name in a fixed order, and many branches return early, so a property is handled by
 * the first branch that claims it. Several depth counters defer work: bulk load, selection update,
 * outliner reaction, interactive position and feedback mutation. While one of them is above zero,
 * the matching branch only sets pending flags instead of acting at once. The feedback notes are
 * kept with every unresolved note ahead of every resolved one, and with at most one note selected.
 */
using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using System.Text.Json;
using System.Threading.Channels;
using System.Windows;
using InRef.Collaboration;
using InRef.Foundation;
using InRef.Models;
using InRef.Services;
using InRef.Systems.Boards.Application;
using WpfMessageBox = System.Windows.MessageBox;

namespace InRef.ViewModels;

public sealed partial class BoardViewModel : ObservableObject, IColorPaletteHost
{
    /// <summary>
    /// Handles change notifications from board items. Selection, outliner expansion, outliner
    /// visibility, Name, Locked, ParentId, FolderId and position changes each return from their own
    /// branch. Other properties fall through to the interactive-geometry check, the
    /// selection-presentation notification and the final switch that decides whether the document
    /// becomes dirty. A null or empty property name only invalidates the issue name counts, because
    /// no later branch or switch case matches it.
    /// </summary>
    private void OnItemPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Only item view models are handled; a notification from any other sender is ignored.
        if (sender is not ImageItemViewModel it) return;

        // A null or empty name is the usual "all properties changed" signal, so it is treated like
        // a Name or DisplayName change for the cached issue name counts.
        if (string.IsNullOrEmpty(e.PropertyName) || e.PropertyName == nameof(ImageItemViewModel.Name) || e.PropertyName == nameof(ImageItemViewModel.DisplayName))
        {
            InvalidateOutlinerIssueNameCounts();
        }

        // Track selection membership without scanning all items.
        if (e.PropertyName == nameof(ImageItemViewModel.IsSelected))
        {
            // The selected set is updated before the bulk-load check, so it stays accurate even
            // while publishing is suppressed.
            if (it.IsSelected)
                _selectedItems.Add(it);
            else
                _selectedItems.Remove(it);

            // During a bulk load, the publish and outliner work is skipped and only a refresh flag
            // is left behind.
            if (_bulkLoadDepth > 0)
            {
                _bulkLoadNeedsRefresh = true;
                return;
            }

            // Inside a selection-update batch, several selection flips collapse into one pending
            // publish instead of one publish per item.
            if (_selectionUpdateBatchDepth > 0)
            {
                _selectionUpdateBatchPending = true;
            }
            else
            {
                PublishSelectionUpdate();
            }

            // && binds tighter than ||, so this reads as (not selection-only and search uses
            // "selected") or issues-only or search uses "issue"/"issues". Rebuilds are debounced
            // because a marquee selection can flip many items in a row.
            if (!OutlinerShowSelectionOnly && OutlinerSearchUsesStructuredField("selected") ||
                OutlinerShowIssuesOnly || OutlinerSearchUsesStructuredField("issue", "issues"))
            {
                _outlinerMutationDebouncer.Debounce(RebuildOutlinerRows);
            }

            return;
        }
        // There is no return here, so a property such as TextContent or Path still reaches the
        // dirty switch below after the outliner check.
        if (e.PropertyName is nameof(ImageItemViewModel.DisplayName) or nameof(ImageItemViewModel.TextContent) or nameof(ImageItemViewModel.Path) or nameof(ImageItemViewModel.Kind) or nameof(ImageItemViewModel.NoteText) or nameof(ImageItemViewModel.AudioRole) or nameof(ImageItemViewModel.IsMissing) or nameof(ImageItemViewModel.IsUnsupported))
        {
            // Any non-blank search text may match these text-like properties, so a change to any
            // of them can alter which rows are shown.
            bool usesOutlinerSearch = !string.IsNullOrWhiteSpace(OutlinerSearchText);
            // The `is` pattern binds tighter than &&, so this is true only for DisplayName, Kind,
            // IsMissing or IsUnsupported while an issue filter or issue search field is active.
            // For example, a NoteText change with only the issues filter on does not trigger a
            // rebuild here.
            bool usesIssueFilter = e.PropertyName is nameof(ImageItemViewModel.DisplayName) or nameof(ImageItemViewModel.Kind) or nameof(ImageItemViewModel.IsMissing) or nameof(ImageItemViewModel.IsUnsupported)
                && (OutlinerShowIssuesOnly || OutlinerSearchUsesStructuredField("issue", "issues"));
            // Only Kind and AudioRole can change an item's kind bucket, and only when a kind
            // filter is active.
            bool usesKindFilter = e.PropertyName is nameof(ImageItemViewModel.Kind) or nameof(ImageItemViewModel.AudioRole) && HasActiveOutlinerKindFilter;
            if (usesOutlinerSearch || usesIssueFilter || usesKindFilter)
            {
                _outlinerMutationDebouncer.Debounce(RebuildOutlinerRows);
            }
        }


        // When expansion state changes, rebuild the flattened view.
        if (e.PropertyName == nameof(ImageItemViewModel.OutlinerExpanded))
        {
            // Inside an outliner reaction batch, the flags are set so the dirty mark and the
            // rebuild each happen once later. Outside a batch, the rebuild runs immediately rather
            // than debounced.
            if (_outlinerReactionBatchDepth > 0)
            {
                _outlinerReactionNeedsDirty = true;
                _outlinerReactionNeedsRebuild = true;
            }
            else
            {
                MarkDirty();
                RebuildOutlinerRows();
            }
            return;
        }

        // Visibility/selectable state affects outliner visibility.
        if (e.PropertyName is nameof(ImageItemViewModel.OutlinerVisible) or nameof(ImageItemViewModel.OutlinerSelectable) or nameof(ImageItemViewModel.OutlinerPinned) or nameof(ImageItemViewModel.OutlinerSortIndex) or nameof(ImageItemViewModel.OutlinerRowLabelArgb) or nameof(ImageItemViewModel.OutlinerTagText))
        {
            // A sort-index change can reorder siblings, so the parent group's auto-arrange gets a
            // chance to re-lay them out.
            if (e.PropertyName == nameof(ImageItemViewModel.OutlinerSortIndex))
            {
                TryAutoArrangeGroup(it.ParentId);
            }
            if (_outlinerReactionBatchDepth > 0)
            {
                _outlinerReactionNeedsDirty = true;
                _outlinerReactionNeedsRebuild = true;
            }
            else
            {
                MarkDirty();
                RebuildOutlinerRows();
            }
            return;
        }

        if (e.PropertyName == nameof(ImageItemViewModel.Name))
        {
            // Bookmarks and generated-name tracking are updated with the new name before the
            // outliner reacts.
            ViewBookmarks.CommitRename(it.Id, it.Name);
            ObserveGeneratedSceneItemName(it);

            if (_outlinerReactionBatchDepth > 0)
            {
                _outlinerReactionNeedsDirty = true;
                _outlinerReactionNeedsRebuild = true;
            }
            else
            {
                MarkDirty();
                RebuildOutlinerRows();
            }
            return;
        }

        // There is no return after this call, so Z also reaches the dirty switch below.
        if (e.PropertyName == nameof(ImageItemViewModel.Z))
            ObserveZ(it.Z);

        if (e.PropertyName == nameof(ImageItemViewModel.Locked))
        {
            // Locking a group re-arranges its own children, while locking any other item
            // re-arranges the group that contains it.
            TryAutoArrangeGroup(it.Kind == ImageItemViewModel.BoardObjectKind.Group ? it.Id : it.ParentId);

            if (_outlinerReactionBatchDepth > 0)
            {
                _outlinerReactionNeedsDirty = true;
                _outlinerReactionNeedsRebuild = true;
                // Only a selected item's lock state appears in the selection chips, so only then
                // is a presentation refresh queued.
                if (it.IsSelected)
                {
                    _outlinerReactionNeedsSelectionPresentation = true;
                }
            }
            else
            {
                MarkDirty();
                RebuildOutlinerRows();

                if (it.IsSelected)
                {
                    // Outliner Locked toggles must refresh the selected-object chip row immediately.
                    SelectionPresentationChanged?.Invoke();
                }
            }
            return;
        }

        if (e.PropertyName == nameof(ImageItemViewModel.ParentId))
        {
            // The previous parent must be read before HandleParentChanged overwrites the map
            // entry; it is null if the item was never indexed.
            _parentById.TryGetValue(it.Id, out var previousParentId);

            // Maintain indices.
            HandleParentChanged(it);

            // The old parent re-arranges to close the gap, and the new parent is arranged only
            // when it differs, so a repeated notification does not arrange the same group twice.
            TryAutoArrangeGroup(previousParentId);
            if (it.ParentId != previousParentId)
            {
                TryAutoArrangeGroup(it.ParentId);
            }

            if (_outlinerReactionBatchDepth > 0)
            {
                _outlinerReactionNeedsDirty = true;
                _outlinerReactionNeedsRebuild = true;
            }
            else
            {
                // Folder validation runs only on the immediate path; inside a reaction batch, only
                // the dirty and rebuild flags are recorded.
                ValidateOutlinerFolderState("ParentIdChanged");
                MarkDirty();
                RebuildOutlinerRows();
            }
            return;
        }

        if (e.PropertyName == nameof(ImageItemViewModel.FolderId))
        {
            if (_outlinerReactionBatchDepth > 0)
            {
                _outlinerReactionNeedsDirty = true;
                _outlinerReactionNeedsRebuild = true;
            }
            else
            {
                ValidateOutlinerFolderState("FolderIdChanged");
                MarkDirty();
                RebuildOutlinerRows();
            }
            return;
        }

        // Children follow every position step, even inside an interactive batch, so a dragged
        // group moves its children live.
        if (e.PropertyName is nameof(ImageItemViewModel.X) or nameof(ImageItemViewModel.Y) or nameof(ImageItemViewModel.InteractionPosition))
        {
            ApplyTranslationToChildrenIfNeeded(it, e.PropertyName!);

            // During an interactive drag, the dirty mark and presentation refresh are collected
            // into batch flags, and the branch returns without calling MarkDirty.
            if (_interactivePositionBatchDepth > 0)
            {
                _interactivePositionBatchDirty = true;
                if (it.IsSelected)
                {
                    // The activity/selection header and context tools may render position and
                    // visibility state, but the visual canvas follows raw property notifications.
                    _interactivePositionBatchSelectionPresentation = true;
                }
                return;
            }

            // Position changes are handled completely here and never reach the dirty switch, which
            // has no X or Y case.
            MarkDirty();
            // Only selected items can affect inspectors (coords), and only unselected items matter for snapping.
            if (it.IsSelected)
            {
                SelectionPresentationChanged?.Invoke();
            }
            return;
        }
        if (e.PropertyName is nameof(ImageItemViewModel.Scale) or nameof(ImageItemViewModel.Rotation))
        {
            // Scale and Rotation propagate through the hierarchy using the same child index,
            // feedback notes and reentrancy set as translation. There is no return, so they
            // continue to the batch check and the dirty switch.
            _hierarchyTransformPropagation.Apply(it, e.PropertyName!, _childrenByParent, FeedbackNotes, _activeTranslationPropagation);
        }

        // Mid-manipulation geometry changes only set batch flags. For example, an image's
        // PixelWidth change without a virtual pixel-size override sets only the presentation flag,
        // while a Scale change also sets the dirty flag.
        if (_interactivePositionBatchDepth > 0 && IsInteractiveGeometryProperty(e.PropertyName!))
        {
            // Only geometry values that need persistence (or could change source pixel
            // dimensions) dirty the board document here.
            if (e.PropertyName is not (nameof(ImageItemViewModel.PixelWidth) or nameof(ImageItemViewModel.PixelHeight)) ||
                (it.Kind != ImageItemViewModel.BoardObjectKind.Image || it.HasVirtualPixelSizeOverride))
            {
                _interactivePositionBatchDirty = true;
            }

            if (it.IsSelected)
            {
                _interactivePositionBatchSelectionPresentation = true;
            }

            return;
        }

        // Outside a batch, only a selected item's presentation-relevant properties fire the
        // presentation event.
        if (it.IsSelected && ShouldNotifySelectionPresentationChanged(e.PropertyName!))
        {
            SelectionPresentationChanged?.Invoke();
        }

        // Decides which remaining properties are persisted. A name missing from these cases, such
        // as CanPlayVideo, never marks the document dirty.
        switch (e.PropertyName)
        {
            // An image's source pixel size does not dirty the board unless a virtual size override
            // is active, matching the check in the interactive batch branch above.
            case nameof(ImageItemViewModel.PixelWidth):
            case nameof(ImageItemViewModel.PixelHeight):
                // Decimated display buffers intentionally report virtual pixel dimensions.
                // Those must not enter normal model/image persistence as source dimensions.
                if (it.Kind != ImageItemViewModel.BoardObjectKind.Image || it.HasVirtualPixelSizeOverride)
                    MarkDirty();
                break;
            case nameof(ImageItemViewModel.GaugeStyle):
            case nameof(ImageItemViewModel.GroupShape):
            case nameof(ImageItemViewModel.GaugeVotes):
            case nameof(ImageItemViewModel.TextItalic):
            case nameof(ImageItemViewModel.VideoMuted):
            case nameof(ImageItemViewModel.VideoTitle):
            case nameof(ImageItemViewModel.TableCells):
            case nameof(ImageItemViewModel.TextContent):
            case nameof(ImageItemViewModel.IsCodeBlock):
            case nameof(ImageItemViewModel.TextEffects):
            case nameof(ImageItemViewModel.AudioVolume):
            case nameof(ImageItemViewModel.ShapePreset):
            case nameof(ImageItemViewModel.Scale):
            case nameof(ImageItemViewModel.Rotation):
            case nameof(ImageItemViewModel.TextSize):
            case nameof(ImageItemViewModel.NoteText):
            case nameof(ImageItemViewModel.TextBold):
            case nameof(ImageItemViewModel.TintArgb):
            case nameof(ImageItemViewModel.FlipHorizontal):
            case nameof(ImageItemViewModel.TextHyperlinks):
            case nameof(ImageItemViewModel.TextBoxEnabled):
            case nameof(ImageItemViewModel.ImageFrameArgb):
            case nameof(ImageItemViewModel.FlowBorderArgb):
            case nameof(ImageItemViewModel.FlipVertical):
            case nameof(ImageItemViewModel.CodeLanguage):
            case nameof(ImageItemViewModel.TextAutoSize):
            case nameof(ImageItemViewModel.TextBoxShape):
            case nameof(ImageItemViewModel.FlowFillArgb):
            case nameof(ImageItemViewModel.FlowTextArgb):
            case nameof(ImageItemViewModel.Z):
            case nameof(ImageItemViewModel.Locked):
            case nameof(ImageItemViewModel.CropU0):
            case nameof(ImageItemViewModel.CropU1):
            case nameof(ImageItemViewModel.CropV0):
            case nameof(ImageItemViewModel.CropV1):
            case nameof(ImageItemViewModel.Opacity):
            case nameof(ImageItemViewModel.Path):
            case nameof(ImageItemViewModel.LinkedFolderPath):
            case nameof(ImageItemViewModel.IconIsMonochrome):
            case nameof(ImageItemViewModel.InteractiveStyle):
            case nameof(ImageItemViewModel.TextBoxPaddingPx):
            case nameof(ImageItemViewModel.LinkedFolderIncludeSubdirectories):
            case nameof(ImageItemViewModel.LinkedFolderGroupId):
            case nameof(ImageItemViewModel.TableCellFillStyles):
            case nameof(ImageItemViewModel.TableCellTextStyles):
            case nameof(ImageItemViewModel.LinkedFolderRelativePath):
            case nameof(ImageItemViewModel.IconTertiaryGradientArgb):
            case nameof(ImageItemViewModel.TextBoxFillSecondaryArgb):
            case nameof(ImageItemViewModel.IconCatalogId):
            case nameof(ImageItemViewModel.TextAlignment):
            case nameof(ImageItemViewModel.TextColorArgb):
            case nameof(ImageItemViewModel.TextUnderline):
            case nameof(ImageItemViewModel.ModelMaterial):
            case nameof(ImageItemViewModel.ShapeFillArgb):
            case nameof(ImageItemViewModel.StrokeWidthPx):
            case nameof(ImageItemViewModel.IconPrimaryColorArgb):
            case nameof(ImageItemViewModel.HasGroupFillGradient):
            case nameof(ImageItemViewModel.AudioDurationSeconds):
            case nameof(ImageItemViewModel.RasterContentVersion):
            case nameof(ImageItemViewModel.IconSecondaryColorArgb):
            case nameof(ImageItemViewModel.ModelOrbitLightEnabled):
            case nameof(ImageItemViewModel.IconTertiaryColorArgb):
            case nameof(ImageItemViewModel.InteractiveGaugeValue):
            case nameof(ImageItemViewModel.NoteVerticalAlignment):
            case nameof(ImageItemViewModel.TextBoxCornerRadiusPx):
            case nameof(ImageItemViewModel.GroupFillGradientArgb):
            case nameof(ImageItemViewModel.ImageFrameThicknessPx):
            case nameof(ImageItemViewModel.IconPrimaryGradientArgb):
            case nameof(ImageItemViewModel.ModelKeepInFrameEnabled):
            case nameof(ImageItemViewModel.IconSecondaryGradientArgb):
            case nameof(ImageItemViewModel.IconMonoColorArgb):
            case nameof(ImageItemViewModel.TextStrikethrough):
            case nameof(ImageItemViewModel.TextBoxBorderArgb):
            case nameof(ImageItemViewModel.ImageTitleVisible):
            case nameof(ImageItemViewModel.GroupTitleVisible):
            case nameof(ImageItemViewModel.ShapeGeometryData):
            case nameof(ImageItemViewModel.TableHasHeaderRow):
            case nameof(ImageItemViewModel.HasStrokeGradient):
            case nameof(ImageItemViewModel.GroupSegmentation):
            case nameof(ImageItemViewModel.InteractiveIsOn):
            case nameof(ImageItemViewModel.NoteAutoFitText):
            case nameof(ImageItemViewModel.TextFontAssetId):
            case nameof(ImageItemViewModel.TextBoxFillArgb):
            case nameof(ImageItemViewModel.TextBoxFillKind):
            case nameof(ImageItemViewModel.VideoTimestamps):
            case nameof(ImageItemViewModel.ModelRenderMode):
            case nameof(ImageItemViewModel.ShapeBorderArgb):
            case nameof(ImageItemViewModel.StrokeColorArgb):
            case nameof(ImageItemViewModel.StrokeSmoothing):
            case nameof(ImageItemViewModel.TextFontFamilyName):
            case nameof(ImageItemViewModel.TextFontSourcePath):
            case nameof(ImageItemViewModel.TextBoxThicknessPx):
            case nameof(ImageItemViewModel.ImageStrikeThrough):
            case nameof(ImageItemViewModel.VideoAllowAutoplay):
            case nameof(ImageItemViewModel.ShapeBorderWidthPx):
            case nameof(ImageItemViewModel.StrokeGradientArgb):
            case nameof(ImageItemViewModel.GroupPolygonPoints):
            case nameof(ImageItemViewModel.AudioRole):
            case nameof(ImageItemViewModel.AudioLoop):
            case nameof(ImageItemViewModel.VideoLoop):
            case nameof(ImageItemViewModel.AudioLastPlaybackPositionSeconds):
            case nameof(ImageItemViewModel.ModelThreePointLightingEnabled):
            case nameof(ImageItemViewModel.ModelOrbitLightAngleDegrees):
                MarkDirty();
                break;
            // The arrangement settings always dirty the document, but they re-arrange children
            // only when the item is a group with auto-arrange switched on.
            case nameof(ImageItemViewModel.GroupAutoArrange):
            case nameof(ImageItemViewModel.GroupArrangementPattern):
            case nameof(ImageItemViewModel.GroupArrangementSpacing):
                if (it.Kind == ImageItemViewModel.BoardObjectKind.Group && it.GroupAutoArrange)
                {
                    // ER5: toggling auto-arrange must immediately arrange the group children,
                    // otherwise users perceive the toggle as a no-op until they mutate something.
                    TryAutoArrangeGroup(it.Id);
                }
                MarkDirty();
                break;
            // A Kind change was already checked against the outliner filters above; here it only
            // marks the document dirty.
            case nameof(ImageItemViewModel.Kind):
                MarkDirty();
                break;
        }
    }

    // Properties that belong to an in-place interactive manipulation can be acknowledged
    // individually if they occur outside the explicit manipulation batch.
    private static bool ShouldNotifySelectionPresentationChanged(string propertyName) => propertyName switch
    {
        nameof(ImageItemViewModel.Kind) => true,
        nameof(ImageItemViewModel.Name) => true,
        nameof(ImageItemViewModel.TextContent) or nameof(ImageItemViewModel.IsCodeBlock) or nameof(ImageItemViewModel.CodeLanguage) => true,
        nameof(ImageItemViewModel.TextAutoSize) => true,
        nameof(ImageItemViewModel.TextHyperlinks) => true,
        nameof(ImageItemViewModel.TextFontFamilyName) => true,
        nameof(ImageItemViewModel.TextFontSourcePath) => true,
        nameof(ImageItemViewModel.TextFontAssetId) => true,
        nameof(ImageItemViewModel.ShapePreset) => true,
        nameof(ImageItemViewModel.ShapeGeometryData) => true,

        nameof(ImageItemViewModel.X) or nameof(ImageItemViewModel.Y) or nameof(ImageItemViewModel.InteractionPosition) => true,
        nameof(ImageItemViewModel.Scale) => true,
        nameof(ImageItemViewModel.Rotation) => true,
        nameof(ImageItemViewModel.FlipVertical) or nameof(ImageItemViewModel.FlipHorizontal) => true,

        nameof(ImageItemViewModel.Locked) => true,
        nameof(ImageItemViewModel.Opacity) => true,
        nameof(ImageItemViewModel.PixelWidth) => true,
        nameof(ImageItemViewModel.PixelHeight) => true,

        // Image/Note StrokeColorArgb / StrokeGradientArgb / HasStrokeGradient / StrokeWidthPx /
        // StrokeSmoothing are authored in the inspector.
        nameof(ImageItemViewModel.StrokeColorArgb) => true,
        nameof(ImageItemViewModel.StrokeGradientArgb) => true,
        nameof(ImageItemViewModel.HasStrokeGradient) => true,
        nameof(ImageItemViewModel.StrokeWidthPx) => true,
        nameof(ImageItemViewModel.StrokeSmoothing) => true,

        nameof(ImageItemViewModel.GroupFillGradientArgb) => true,
        nameof(ImageItemViewModel.HasGroupFillGradient) => true,
        nameof(ImageItemViewModel.IconPrimaryGradientArgb) => true,
        nameof(ImageItemViewModel.IconSecondaryGradientArgb) => true,
        nameof(ImageItemViewModel.IconTertiaryGradientArgb) => true,
        nameof(ImageItemViewModel.Path) => true,
        nameof(ImageItemViewModel.IsMissing) => true,
        nameof(ImageItemViewModel.IsUnsupported) => true,
        nameof(ImageItemViewModel.CanPlayVideo) => true,
        nameof(ImageItemViewModel.CanPlayAudio) => true,
        nameof(ImageItemViewModel.HasVideoPoster) => true,
        nameof(ImageItemViewModel.CanInspectModel) => true,
        nameof(ImageItemViewModel.HasModelPreview) => true,
        _ => false,
    };

    /// <summary>
    /// Lists the properties that are batched while an interactive position batch is open. Any other
    /// property, or a null name, goes through the normal path even mid-batch.
    /// </summary>
    private static bool IsInteractiveGeometryProperty(string propertyName) => propertyName switch
    {
        nameof(ImageItemViewModel.PixelWidth) => true,
        nameof(ImageItemViewModel.PixelHeight) => true,
        nameof(ImageItemViewModel.Scale) => true,
        nameof(ImageItemViewModel.Rotation) => true,
        nameof(ImageItemViewModel.FlipHorizontal) => true,
        nameof(ImageItemViewModel.FlipVertical) => true,
        nameof(ImageItemViewModel.TextAutoSize) => true,
        nameof(ImageItemViewModel.CropU0) => true,
        nameof(ImageItemViewModel.CropU1) => true,
        nameof(ImageItemViewModel.CropV0) => true,
        nameof(ImageItemViewModel.CropV1) => true,
        _ => false,
    };

    /// <summary>
    /// Keeps the parent map and the children-by-parent lists in step. It reads the old parent from
    /// the map rather than from the event, so it stays correct when called more than once for the
    /// same move.
    /// </summary>
    private void HandleParentChanged(ImageItemViewModel it)
    {
        _parentById.TryGetValue(it.Id, out var old);
        var cur = it.ParentId;
        _parentById[it.Id] = cur;

        if (old != null)
        {
            if (_childrenByParent.TryGetValue(old.Value, out var list))
            {
                // The old parent's list is kept even if it becomes empty; only the item is removed
                // from it.
                list.Remove(it);
            }
        }

        // The child is indexed under its new parent only if that parent id exists in _byId. The
        // parent map still records the id either way.
        if (cur != null)
        {
            if (_byId.ContainsKey(cur.Value))
            {
                if (!_childrenByParent.TryGetValue(cur.Value, out var list))
                {
                    list = new List<ImageItemViewModel>();
                    _childrenByParent[cur.Value] = list;
                }
                // The containment check keeps a repeated notification from adding the item to its
                // parent's list twice.
                if (!list.Contains(it)) list.Add(it);
            }
        }
    }

    /// <summary>
    /// Turns an item's position change into a delta and applies it to the item's children and
    /// attached feedback notes. The delta comes from the cached last position in _lastPos, not from
    /// the event arguments. For example, with a cached position of (10,20) and X changing to 15, dx
    /// is 5 and the cache becomes (15,20).
    /// </summary>
    private void ApplyTranslationToChildrenIfNeeded(ImageItemViewModel it, string prop)
    {
        // The first time an item's position is seen, it is only cached, so that first change moves
        // no children.
        if (!_lastPos.TryGetValue(it.Id, out var last))
        {
            _lastPos[it.Id] = (it.X, it.Y);
            return;
        }

        double dx = 0;
        double dy = 0;

        // X and Y update only their own axis in the cache. This way, setting X and then Y produces
        // two one-axis deltas rather than counting one axis twice.
        if (prop == nameof(ImageItemViewModel.X))
        {
            dx = it.X - last.x;
            _lastPos[it.Id] = (it.X, last.y);
        }
        else if (prop == nameof(ImageItemViewModel.Y))
        {
            dy = it.Y - last.y;
            _lastPos[it.Id] = (last.x, it.Y);
        }
        else if (prop == nameof(ImageItemViewModel.InteractionPosition))
        {
            dx = it.X - last.x;
            dy = it.Y - last.y;
            _lastPos[it.Id] = (it.X, it.Y);
        }

        // A zero delta returns before both the children and the notes, so nothing moves.
        if (dx == 0 && dy == 0) return;

        if (_childrenByParent.TryGetValue(it.Id, out var kids) && kids.Count > 0)
        {
            // Moving a child raises that child's own position change, which re-enters this method
            // for the grandchildren. The set blocks an id that is already propagating, so a cycle
            // in the parent links cannot recurse forever.
            if (!_activeTranslationPropagation.Add(it.Id)) return;

            try
            {
                foreach (var k in kids)
                {
                    // A child that is itself mid-propagation is skipped so it does not receive the
                    // same delta twice.
                    if (_activeTranslationPropagation.Contains(k.Id)) continue;

                    if (prop == nameof(ImageItemViewModel.InteractionPosition))
                    {
                        // Children of an interaction move are shifted with the same kind of
                        // notification, so their descendants take the InteractionPosition path as
                        // well.
                        k.SetInteractionPosition(k.X + dx, k.Y + dy);
                    }
                    else
                    {
                        k.X += dx;
                        k.Y += dy;
                    }
                }
            }
            finally
            {
                // The id is removed in a finally block, so an exception thrown while moving a
                // child does not leave the guard set and block later moves.
                _activeTranslationPropagation.Remove(it.Id);
            }
        }

        // Feedback notes attached to this item move with it.
        foreach (var note in FeedbackNotes.Where(note => note.ParentItemId == it.Id).ToArray())
        {
            note.X += dx;
            note.Y += dy;
        }
    }

    // --- Board-level feedback notes -----------------------------------------------------

    public ReadOnlyObservableCollection<BoardFeedbackNoteViewModel> FeedbackNotes =>
        _readOnlyFeedbackNotes ??= new ReadOnlyObservableCollection<BoardFeedbackNoteViewModel>(_feedbackNotes);

    /// <summary>
    /// The private setter is used by the selection methods and the note handler.
    /// HasSelectedFeedbackNote is raised only when SetField reports a change.
    /// </summary>
    public BoardFeedbackNoteViewModel? SelectedFeedbackNote
    {
        get => _selectedFeedbackNote;
        private set
        {
            if (SetField(ref _selectedFeedbackNote, value))
            {
                Raise(nameof(HasSelectedFeedbackNote));
            }
        }
    }

    /// <summary>
    /// These values are computed from the note list on every read, so they raise no notifications
    /// of their own; RaiseFeedbackNoteSummaryProperties announces them together.
    /// </summary>
    public bool HasSelectedFeedbackNote => SelectedFeedbackNote != null;
    public bool HasFeedbackNotes => _feedbackNotes.Count > 0;
    public int FeedbackNoteCount => _feedbackNotes.Count;
    /// <summary>
    /// Counts unresolved notes by scanning the whole list on each read.
    /// </summary>
    public int OpenFeedbackNoteCount => _feedbackNotes.Count(note => !note.IsResolved);
    /// <summary>
    /// With three notes, one of them resolved, this reads "2 open / 3 total".
    /// </summary>
    public string FeedbackNoteSummary => FeedbackNoteCount == 0
        ? "No feedback"
        : $"{OpenFeedbackNoteCount} open / {FeedbackNoteCount} total";

    /// <summary>
    /// Ignores null and any note whose Id is already present. An unresolved note is inserted at the
    /// end of the open group and a resolved note is appended. For example, with [A open, B open, C
    /// resolved], a new open note D goes to index 2, giving [A, B, D, C].
    /// </summary>
    public void AddFeedbackNote(BoardFeedbackNoteViewModel note, bool markDirty = true)
    {
        if (note == null || _feedbackNotes.Any(existing => existing.Id == note.Id))
        {
            return;
        }

        note.PropertyChanged += OnFeedbackNotePropertyChanged;
        var insertIndex = note.IsResolved ? _feedbackNotes.Count : FindFirstResolvedFeedbackNoteIndex();
        _feedbackNotes.Insert(insertIndex, note);
        RaiseFeedbackNoteSummaryProperties();
        if (markDirty)
        {
            MarkDirty();
        }
    }

    /// <summary>
    /// Builds a note with a trimmed body (null becomes empty) and a UTC creation time, then adds
    /// it, marking the document dirty, and selects it. Its fields and identities are set before the
    /// handler is subscribed, so setting them does not trigger MarkDirty.
    /// </summary>
    public BoardFeedbackNoteViewModel CreateFeedbackNote(
        double x,
        double y,
        string body,
        BoardNoteIdentity? author,
        BoardNoteIdentity? assignee)
    {
        var note = new BoardFeedbackNoteViewModel
        {
            X = x,
            Y = y,
            Body = body?.Trim() ?? string.Empty,
            CreatedUtc = DateTime.UtcNow,
        };
        note.SetAuthor(author);
        note.SetAssignee(assignee);
        AddFeedbackNote(note);
        SelectFeedbackNote(note);
        return note;
    }

    /// <summary>
    /// Acts only if the note was actually in the list. The handler is detached before IsSelected is
    /// cleared, so that change does not re-enter OnFeedbackNotePropertyChanged.
    /// </summary>
    public void RemoveFeedbackNote(BoardFeedbackNoteViewModel? note, bool markDirty = true)
    {
        if (note == null || !_feedbackNotes.Remove(note))
        {
            return;
        }

        note.PropertyChanged -= OnFeedbackNotePropertyChanged;
        if (ReferenceEquals(SelectedFeedbackNote, note))
        {
            SelectedFeedbackNote = null;
        }

        note.IsSelected = false;
        RaiseFeedbackNoteSummaryProperties();
        if (markDirty)
        {
            MarkDirty();
        }
    }

    /// <summary>
    /// A note that is not in the list is treated as null, which clears the selection. Selecting a
    /// real note first clears the item selection, so an item and a note are never selected together
    /// through this path. The revision is bumped in both cases.
    /// </summary>
    public void SelectFeedbackNote(BoardFeedbackNoteViewModel? note)
    {
        if (note != null && !_feedbackNotes.Contains(note))
        {
            note = null;
        }

        if (note != null)
        {
            ClearSelection();
        }

        foreach (var existing in _feedbackNotes)
        {
            // Each IsSelected write re-enters the note handler, which also updates
            // SelectedFeedbackNote. The explicit assignment afterwards settles the final value.
            existing.IsSelected = ReferenceEquals(existing, note);
        }

        SelectedFeedbackNote = note;
        BumpSelectionRevision();
    }

    /// <summary>
    /// Clears the note selection only; unlike SelectFeedbackNote(null), it neither clears the item
    /// selection nor bumps the selection revision.
    /// </summary>
    internal void ClearFeedbackNoteSelection()
    {
        foreach (var existing in _feedbackNotes)
        {
            existing.IsSelected = false;
        }

        SelectedFeedbackNote = null;
    }

    /// <summary>
    /// Does nothing if the note is not in the list or is already in the requested state.
    /// SetResolved raises several serialized properties, and the mutation scope turns them into a
    /// single MarkDirty.
    /// </summary>
    public void SetFeedbackNoteResolved(BoardFeedbackNoteViewModel? note, bool resolved, BoardNoteIdentity? actor)
    {
        if (note == null || !_feedbackNotes.Contains(note) || note.IsResolved == resolved)
        {
            return;
        }

        using var _ = BeginFeedbackMutation();
        note.SetResolved(resolved, actor, DateTime.UtcNow);
    }

    /// <summary>
    /// The document stays clean by default. Every handler is detached before the list is cleared,
    /// so the cleared notes no longer affect this board.
    /// </summary>
    internal void ClearFeedbackNotes(bool markDirty = false)
    {
        if (_feedbackNotes.Count == 0)
        {
            return;
        }

        foreach (var note in _feedbackNotes)
        {
            note.PropertyChanged -= OnFeedbackNotePropertyChanged;
        }

        _feedbackNotes.Clear();
        SelectedFeedbackNote = null;
        RaiseFeedbackNoteSummaryProperties();
        if (markDirty)
        {
            MarkDirty();
        }
    }

    /// <summary>
    /// Keeps single selection and status ordering in step with note changes, and marks the document
    /// dirty only for persisted properties.
    /// </summary>
    private void OnFeedbackNotePropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (sender is not BoardFeedbackNoteViewModel note)
        {
            return;
        }

        if (e.PropertyName == nameof(BoardFeedbackNoteViewModel.IsSelected))
        {
            if (note.IsSelected)
            {
                // Deselecting the other notes re-enters this handler for each of them. Those calls
                // leave SelectedFeedbackNote alone unless it was the note being deselected.
                foreach (var existing in _feedbackNotes)
                {
                    if (!ReferenceEquals(existing, note))
                    {
                        existing.IsSelected = false;
                    }
                }

                SelectedFeedbackNote = note;
            }
            else if (ReferenceEquals(SelectedFeedbackNote, note))
            {
                SelectedFeedbackNote = null;
            }

            // Selection is not persisted, so it returns before the dirty check.
            return;
        }

        // Resolving or reopening a note regroups it immediately, even inside a mutation scope. It
        // then continues to the dirty check, because IsResolved is persisted.
        if (e.PropertyName == nameof(BoardFeedbackNoteViewModel.IsResolved))
        {
            MoveFeedbackNoteToStatusGroup(note);
            RaiseFeedbackNoteSummaryProperties();
        }

        if (!IsSerializedFeedbackNoteProperty(e.PropertyName))
        {
            return;
        }

        // Inside a mutation scope, the dirty mark is deferred until the outermost scope ends.
        if (_feedbackMutationDepth > 0)
        {
            _feedbackMutationDirty = true;
            return;
        }

        MarkDirty();
    }

    /// <summary>
    /// Returns the list count when no note is resolved. The result depends on resolved notes being
    /// grouped at the end of the list.
    /// </summary>
    private int FindFirstResolvedFeedbackNoteIndex()
    {
        for (var index = 0; index < _feedbackNotes.Count; index++)
        {
            if (_feedbackNotes[index].IsResolved)
            {
                return index;
            }
        }

        return _feedbackNotes.Count;
    }

    /// <summary>
    /// Called after IsResolved changes. A resolved note goes to the last index, and a reopened note
    /// goes just before the first resolved note. Because Move removes before inserting, an
    /// unresolved target after the current index is lowered by one. For example, with [A, B, C, D]
    /// and C, D resolved, reopening D moves it from index 3 to 2, giving [A, B, D, C]. Resolving A
    /// moves it from 0 to 3, giving [B, C, D, A].
    /// </summary>
    private void MoveFeedbackNoteToStatusGroup(BoardFeedbackNoteViewModel note)
    {
        var currentIndex = _feedbackNotes.IndexOf(note);
        if (currentIndex < 0)
        {
            return;
        }

        var targetIndex = note.IsResolved
            ? _feedbackNotes.Count - 1
            : FindFirstResolvedFeedbackNoteIndex();
        if (!note.IsResolved && targetIndex > currentIndex)
        {
            targetIndex--;
        }

        if (currentIndex != targetIndex && targetIndex >= 0)
        {
            _feedbackNotes.Move(currentIndex, targetIndex);
        }
    }

    /// <summary>
    /// All four summary values are derived from the list, so every add, remove, clear or status
    /// change must raise all of them together.
    /// </summary>
    private void RaiseFeedbackNoteSummaryProperties()
    {
        Raise(nameof(HasFeedbackNotes));
        Raise(nameof(FeedbackNoteCount));
        Raise(nameof(OpenFeedbackNoteCount));
        Raise(nameof(FeedbackNoteSummary));
    }

    /// <summary>
    /// Scopes can nest, because each call increments the depth. EndFeedbackMutation decrements it,
    /// and MarkDirty runs once only when the depth returns to zero with a pending change.
    /// </summary>
    private IDisposable BeginFeedbackMutation()
    {
        _feedbackMutationDepth++;
        return new FeedbackMutationScope(this);
    }

    private void EndFeedbackMutation()
    {
        // The depth is not decremented below zero, so an extra end call cannot make it negative.
        if (_feedbackMutationDepth > 0)
        {
            _feedbackMutationDepth--;
        }

        if (_feedbackMutationDepth != 0 || !_feedbackMutationDirty)
        {
            return;
        }

        _feedbackMutationDirty = false;
        MarkDirty();
    }

    /// <summary>
    /// Lists the note properties that affect the saved document. IsSelected is absent, and a null
    /// name returns false.
    /// </summary>
    private static bool IsSerializedFeedbackNoteProperty(string? propertyName) => propertyName switch
    {
        nameof(BoardFeedbackNoteViewModel.Id) => true,
        nameof(BoardFeedbackNoteViewModel.Body) => true,
        nameof(BoardFeedbackNoteViewModel.ColorArgb) => true,
        nameof(BoardFeedbackNoteViewModel.MarkerStyle) => true,
        nameof(BoardFeedbackNoteViewModel.MarkerScale) => true,
        nameof(BoardFeedbackNoteViewModel.AuthorEmail) => true,
        nameof(BoardFeedbackNoteViewModel.ResolvedUtc) => true,
        nameof(BoardFeedbackNoteViewModel.MarkerRotationDegrees) => true,
        nameof(BoardFeedbackNoteViewModel.ResolvedByDisplayName) => true,
        nameof(BoardFeedbackNoteViewModel.ParentItemId) => true,
        nameof(BoardFeedbackNoteViewModel.AuthorUserId) => true,
        nameof(BoardFeedbackNoteViewModel.AuthorDisplayName) => true,
        nameof(BoardFeedbackNoteViewModel.AssigneeUserId) => true,
        nameof(BoardFeedbackNoteViewModel.AssigneeEmail) => true,
        nameof(BoardFeedbackNoteViewModel.AssigneeDisplayName) => true,
        nameof(BoardFeedbackNoteViewModel.CreatedUtc) => true,
        nameof(BoardFeedbackNoteViewModel.IsResolved) => true,
        nameof(BoardFeedbackNoteViewModel.ResolvedByUserId) => true,
        nameof(BoardFeedbackNoteViewModel.ResolvedByEmail) => true,
        nameof(BoardFeedbackNoteViewModel.X) => true,
        nameof(BoardFeedbackNoteViewModel.Y) => true,
        _ => false,
    };
    // --- Normalize sizes → arrange --------------------------------

    public Guid LocalDocumentId
    {
        get => _localDocumentId;
        // An empty Guid is replaced with a new one, so the id is never empty after it is set,
        // including when an empty value is restored.
        private set => SetField(ref _localDocumentId, value == Guid.Empty ? Guid.NewGuid() : value);
    }

    internal void RestoreLocalDocumentId(Guid value) => LocalDocumentId = value;
    internal void ResetLocalDocumentId() => LocalDocumentId = Guid.NewGuid();

    /// <summary>
    /// These checks pass a count of 2 for arrange, normalize and align and 3 for distribute. The
    /// image-only checks pass the Image kind; the others pass null.
    /// </summary>
    public bool CanArrangeSelectedImages() => HasSelectedCanvasRoots(2, ImageItemViewModel.BoardObjectKind.Image);

    public bool CanArrangeSelectedCanvasItems() => HasSelectedCanvasRoots(2, null);

    public bool CanNormalizeSelectedImages() => HasSelectedCanvasRoots(2, ImageItemViewModel.BoardObjectKind.Image);

    public bool CanAlignSelectedCanvasItems() => HasSelectedCanvasRoots(2, null);

    public bool CanDistributeSelectedCanvasItems() => HasSelectedCanvasRoots(3, null);

    /// <summary>
    /// Rescales each selected image so its longer displayed side (pixel size times scale, floored
    /// at 1) equals the median of those sides across the selection, keeping each image's centre
    /// fixed. For example, a 400x200 image at scale 1 with a target of 200 gets scale 0.5 and
    /// becomes 200x100, so X moves by +100 and Y by +50.
    /// </summary>
    public void NormalizeSizeSelected()
    {
        var images = GetSelectedCanvasRoots(ImageItemViewModel.BoardObjectKind.Image);
        if (images.Count < 2)
        {
            return;
        }

        var targetSide = MedianSorted(images
            .Select(item => Math.Max(Math.Max(1.0, item.PixelWidth * item.Scale), Math.Max(1.0, item.PixelHeight * item.Scale)))
            .OrderBy(side => side)
            .ToList());
        // A non-positive or non-finite target leaves every image unchanged.
        if (targetSide <= 0 || !double.IsFinite(targetSide))
        {
            return;
        }

        // The scale and position writes run inside an interactive position batch, so the item
        // handler collects dirty and presentation flags instead of reacting to each property.
        using (BeginInteractivePositionBatch())
        {
            foreach (var item in images)
            {
                var scale = item.Scale;
                var width = Math.Max(1.0, item.PixelWidth * scale);
                var height = Math.Max(1.0, item.PixelHeight * scale);
                var side = Math.Max(width, height);
                // Math.Max already floors the side at 1, so this skip mainly catches NaN or
                // infinite values from a bad scale.
                if (side <= 0 || !double.IsFinite(side))
                {
                    continue;
                }

                // The centre is computed from the pre-scale size, which is what keeps the image
                // anchored when the scale changes.
                var centerX = item.X + width * 0.5;
                var centerY = item.Y + height * 0.5;
                item.Scale = scale * (targetSide / side);
                var newWidth = Math.Max(1.0, item.PixelWidth * item.Scale);
                var newHeight = Math.Max(1.0, item.PixelHeight * item.Scale);
                SetLayoutRootPosition(item, centerX - newWidth * 0.5, centerY - newHeight * 0.5);
            }
        }
    }

    // "Magic effect": the toolbar Arrange button serves as both a
    // one-tap default trigger (CompactGrid) and a reapply button: once the user picks a pattern,
    // it is remembered (_lastArrangementPattern) and later calls can reapply the same pattern.
    public void ArrangeSelected() => ArrangeSelected(BoardArrangementPattern.CompactGrid, BoardArrangementSpacing.Balanced);

    /// <summary>
    /// Applies the given pattern with the last spacing used.
    /// </summary>
    public void ArrangeSelected(BoardArrangementPattern pattern) => ArrangeSelected(pattern, _lastArrangementSpacing);

    /// <summary>
    /// Applies the given spacing with the last pattern used.
    /// </summary>
    public void ArrangeSelectedWithSpacing(BoardArrangementSpacing spacing) => ArrangeSelected(_lastArrangementPattern, spacing);

    public void ArrangeSelected(BoardArrangementPattern pattern, BoardArrangementSpacing spacing)
    {
        // Out-of-range values are clamped before they are stored, so (BoardArrangementPattern)9 is
        // stored as 5. The stored choice is kept even when fewer than two roots are selected, so a
        // later reapply uses it.
        _lastArrangementPattern = (BoardArrangementPattern)Math.Clamp((int)pattern, 0, 5);
        _lastArrangementSpacing = (BoardArrangementSpacing)Math.Clamp((int)spacing, 0, 2);

        var roots = GetSelectedCanvasRoots(null);
        // With fewer than two selected roots, nothing is arranged, but the remembered pattern and
        // spacing have already been updated.
        if (roots.Count >= 2)
        {
            ArrangeLayoutRoots(roots, _lastArrangementPattern, _lastArrangementSpacing, true, null, false, null);
        }
    }
}
