/*
 * Keeps an ordered list of at most 64 camera bookmarks for one board and tracks which one is
 * active. Add, Update, Remove, CommitRename and Clear call the markEdited callback only when their
 * markDirty flag is true and something actually changed. CaptureDtos and Load round-trip the list
 * to the document format; Load rebuilds it without marking edits, skipping bad or duplicate
 * entries. The active id is kept only while it names an item in Items, and SetActive pushes the
 * matching IsActive flag to every item.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using InRef.Foundation;
using InRef.Models;
using static InRef.Models.BoardDocument;

namespace InRef.ViewModels;

/// <summary>
/// Per-board bookmark list.
/// </summary>
public sealed class BoardViewBookmarksViewModel : ObservableObject
{
    public const int MaximumCount = 64;

    private readonly Action _markEdited;
    /// <summary>
    /// Null means nothing is active; SetActive keeps this either null or equal to the id of an item
    /// in Items.
    /// </summary>
    private Guid? _activeId;

    public BoardViewBookmarksViewModel(Action markEdited)
    {
        _markEdited = markEdited ?? throw new ArgumentNullException(nameof(markEdited));
    }

    public ObservableCollection<BoardViewBookmarkViewModel> Items { get; } = [];

    public bool HasItems => Items.Count > 0;

    public int Count => Items.Count;

    public Guid? ActiveId => _activeId;

    public BoardViewBookmarkViewModel Add(
        BoardCameraPresence camera,
        string name = null,
        bool markDirty = true)
    {
        // When the list is full or the camera is invalid, null is returned instead of throwing, so
        // callers must check the result.
        if (Items.Count >= MaximumCount ||
            !BoardViewBookmarkViewModel.TryNormalizeCamera(camera, out BoardCameraPresence normalized))
        {
            return null;
        }

        var bookmark = new BoardViewBookmarkViewModel(
            Guid.NewGuid(),
            BoardViewBookmarkViewModel.NormalizeName(name, GetNextName()),
            normalized);
        Items.Add(bookmark);
        // The new bookmark becomes active, so GetAdjacent steps from it next.
        SetActive(bookmark.Id);
        RaiseCollectionProperties();
        if (markDirty)
        {
            _markEdited();
        }

        return bookmark;
    }

    public bool Update(Guid id, BoardCameraPresence camera, bool markDirty = true)
    {
        BoardViewBookmarkViewModel bookmark = Find(id);
        // The order of checks matters: SetCamera runs only on a found bookmark with a valid
        // camera. An unchanged camera returns false without activating the bookmark or marking the
        // board edited.
        if (bookmark == null ||
            !BoardViewBookmarkViewModel.TryNormalizeCamera(camera, out BoardCameraPresence normalized) ||
            !bookmark.SetCamera(normalized))
        {
            return false;
        }

        SetActive(bookmark.Id);
        if (markDirty)
        {
            _markEdited();
        }

        return true;
    }

    public bool Remove(Guid id, bool markDirty = true)
    {
        BoardViewBookmarkViewModel bookmark = Find(id);
        if (bookmark == null)
        {
            return false;
        }

        Items.Remove(bookmark);
        // Removing the active bookmark clears the selection; removing any other bookmark leaves
        // the selection as it was.
        if (_activeId == bookmark.Id)
        {
            SetActive(null);
        }

        RaiseCollectionProperties();
        if (markDirty)
        {
            _markEdited();
        }

        return true;
    }

    public void BeginRename(Guid id)
    {
        Find(id)?.BeginRename();
    }

    public bool CommitRename(Guid id, string name, bool markDirty = true)
    {
        BoardViewBookmarkViewModel bookmark = Find(id);
        if (bookmark == null)
        {
            return false;
        }

        // When SetName returns false (blank input or the same name), the old name is kept, but
        // rename mode still ends.
        bool changed = bookmark.SetName(name);
        bookmark.EndRename();
        if (changed && markDirty)
        {
            _markEdited();
        }

        return changed;
    }

    public void CancelRename(Guid id)
    {
        BoardViewBookmarkViewModel bookmark = Find(id);
        if (bookmark == null)
        {
            return;
        }

        // Discards the edit buffer so that the next BeginRename starts from the committed name.
        bookmark.RenameText = bookmark.Name;
        bookmark.EndRename();
    }

    public BoardViewBookmarkViewModel Find(Guid id) =>
        Items.FirstOrDefault(bookmark => bookmark.Id == id);

    /// <summary>
    /// Returns the adjacent entry in storage order, wrapping around at either end.
    /// </summary>
    public BoardViewBookmarkViewModel GetAdjacent(bool reverse = false)
    {
        if (Items.Count == 0)
        {
            return null;
        }

        // This is -1 when nothing is active, which falls through to the start or end of the list.
        int current = _activeId.HasValue
            ? Items.ToList().FindIndex(bookmark => bookmark.Id == _activeId.Value)
            : -1;
        if (current < 0)
        {
            // With nothing active, forward navigation starts at the first item and reverse starts
            // at the last.
            return reverse ? Items[^1] : Items[0];
        }

        int direction = reverse ? -1 : 1;
        // Adding Count before the modulo keeps the index non-negative: with 3 items, going in
        // reverse from 0 gives (0 - 1 + 3) % 3 = 2, the last item.
        int next = (current + direction + Items.Count) % Items.Count;
        return Items[next];
    }

    public void SetActive(Guid? id)
    {
        // An id that is not in Items is treated as null, so the active id never refers to a
        // missing bookmark.
        Guid? normalized = id.HasValue && Find(id.Value) != null ? id : null;
        if (_activeId == normalized)
        {
            return;
        }

        _activeId = normalized;
        foreach (BoardViewBookmarkViewModel bookmark in Items)
        {
            bookmark.IsActive = normalized.HasValue && bookmark.Id == normalized.Value;
        }

        Raise(nameof(ActiveId));
    }

    /// <summary>
    /// Items never exceeds MaximumCount through Add or Load; Take caps the output at that size
    /// regardless.
    /// </summary>
    public List<ViewBookmarkDto> CaptureDtos() => Items
        .Take(MaximumCount)
        .Select(bookmark => new ViewBookmarkDto
        {
            Id = bookmark.Id,
            Name = bookmark.Name,
            CenterX = bookmark.CenterX,
            CenterY = bookmark.CenterY,
            WorldToScreenScale = bookmark.ZoomScale,
        })
        .ToList();

    public void Load(IEnumerable<ViewBookmarkDto> bookmarks)
    {
        // Loading a board clears the old list without marking it edited.
        Clear(markDirty: false);
        var usedIds = new HashSet<Guid>();
        foreach (ViewBookmarkDto dto in bookmarks ?? [])
        {
            if (Items.Count >= MaximumCount)
            {
                break;
            }

            // A missing or empty id gets a fresh Guid, so the entry can still be kept if its
            // camera is valid.
            Guid id = dto?.Id is Guid candidate && candidate != Guid.Empty
                ? candidate
                : Guid.NewGuid();
            // Null entries, repeated ids and invalid cameras are skipped. An id is reserved before
            // its camera is checked, so a later entry reusing an id whose camera failed is also
            // skipped.
            if (dto == null ||
                !usedIds.Add(id) ||
                !BoardViewBookmarkViewModel.TryNormalizeCamera(
                    new BoardCameraPresence(dto.CenterX, dto.CenterY, dto.WorldToScreenScale),
                    out BoardCameraPresence camera))
            {
                continue;
            }

            // The fallback number counts only entries already kept: after two accepted entries, an
            // unnamed one becomes "Bookmark 3".
            string fallback = $"Bookmark {Items.Count + 1}";
            Items.Add(new BoardViewBookmarkViewModel(
                id,
                BoardViewBookmarkViewModel.NormalizeName(dto.Name, fallback),
                camera));
        }

        // A freshly loaded list starts with nothing active.
        SetActive(null);
        RaiseCollectionProperties();
    }

    public void Clear(bool markDirty = false)
    {
        // With nothing to remove, only the active id is reset, and markEdited is not called.
        if (Items.Count == 0)
        {
            SetActive(null);
            return;
        }

        Items.Clear();
        // The field is reset directly because no items are left to update IsActive on.
        _activeId = null;
        Raise(nameof(ActiveId));
        RaiseCollectionProperties();
        if (markDirty)
        {
            _markEdited();
        }
    }

    private string GetNextName()
    {
        var names = Items.Select(bookmark => bookmark.Name)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Names are compared without regard to case. Add calls this only with fewer than 64 items,
        // so at most 63 of these 65 candidates are taken and a numbered name is always found
        // there.
        for (int suffix = 1; suffix <= MaximumCount + 1; suffix++)
        {
            string candidate = $"Bookmark {suffix}";
            if (!names.Contains(candidate))
            {
                return candidate;
            }
        }

        return "Bookmark";
    }

    private void RaiseCollectionProperties()
    {
        // Items is raised alongside HasItems and Count, which are both computed from the
        // collection's size.
        Raise(nameof(Items));
        Raise(nameof(HasItems));
        Raise(nameof(Count));
    }
}
