/*
 * Checks a flat list of board items for folder-hierarchy integrity and returns counts plus error
 * messages in a Report. Analyze makes three passes over the list. The first indexes items by id
 * and flags nulls, empty ids and duplicate ids. The second checks each item's FolderId and
 * ParentId against that index, and the third walks each folder's FolderId chain to find cycles and
 * broken links. LogIfBroken writes AppLog warnings only when errors exist, and RunSelfTestsOnce
 * runs five built-in scenarios that log pass or fail.
 */
using InRef.ViewModels;

namespace InRef.Services;

/// <summary>
/// Pure regression predicates for canvas/folder hierarchy integrity. Kept free of WPF
/// dependencies so they can be exercised from debug startup and focused tests.
/// </summary>
public static class OutlinerFolderRegressionChecks
{
    /// <summary>
    /// Source tag passed to every AppLog call in this class.
    /// </summary>
    private const string Src = "OutlinerFolders";
    private static bool _selfTestsRan;

    public static void RunSelfTestsOnce()
    {
        if (_selfTestsRan)
            return;
        // The flag is set before the tests run, so any later call returns at once, even if the
        // first run did not finish.
        _selfTestsRan = true;
        RunSelfTests();
    }

    public static Report Analyze(IEnumerable<ImageItemViewModel>? items)
    {
        // A null input is treated as an empty list, which yields a healthy report with all counts
        // at zero.
        var all = items != null ? items.ToList() : new List<ImageItemViewModel>();
        var errors = new List<string>();
        // Despite its name, this indexes every item, not only folders; later lookups test the kind
        // separately.
        var foldersById = new Dictionary<Guid, ImageItemViewModel>();
        int nestedFolderCount = 0;
        int assignedItemCount = 0;

        foreach (ImageItemViewModel item in all)
        {
            if (item == null)
            {
                errors.Add("Null item in board item collection.");
                continue;
            }
            if (item.Id == Guid.Empty)
                errors.Add("Item with empty Guid detected.");
            // TryAdd keeps the first item seen with a given id, so later lookups resolve
            // duplicates to that first item only. Items with an empty id are still indexed.
            if (!foldersById.TryAdd(item.Id, item))
                errors.Add($"Duplicate item id detected: {item.Id}");
        }

        foreach (ImageItemViewModel item in all)
        {
            if (item == null)
                continue;

            // Folder membership uses FolderId, while canvas parenting uses ParentId. A folder with
            // a FolderId counts as nested, and a non-folder with a FolderId counts as assigned.
            if (OutlinerItemKinds.IsFolder(item.Kind))
            {
                if (item.ParentId.HasValue)
                    errors.Add($"Folder '{item.DisplayName}' should not use canvas ParentId.");
                if (item.FolderId.HasValue)
                    nestedFolderCount++;
            }
            else if (item.FolderId.HasValue)
            {
                assignedItemCount++;
            }

            // This also runs for folders, so a nested folder pointing at a missing id is reported
            // here and again by the chain walk below.
            if (item.FolderId.HasValue)
            {
                if (!foldersById.TryGetValue(item.FolderId.Value, out ImageItemViewModel? container))
                    errors.Add($"Item '{item.DisplayName}' references missing folder id {item.FolderId.Value}.");
                else if (!OutlinerItemKinds.IsFolder(container.Kind))
                    errors.Add($"Item '{item.DisplayName}' references non-folder '{container.DisplayName}' as FolderId.");
            }

            // A ParentId that matches no item is not reported; only an existing parent that is a
            // folder counts as an error.
            if (item.ParentId.HasValue
                && foldersById.TryGetValue(item.ParentId.Value, out ImageItemViewModel? canvasParent)
                && OutlinerItemKinds.IsFolder(canvasParent.Kind))
            {
                errors.Add($"Item '{item.DisplayName}' is canvas-parented to folder '{canvasParent.DisplayName}', which is not allowed.");
            }
        }

        // Each folder climbs its FolderId chain until it reaches a folder without one. seen starts
        // with the folder itself, so A→B→A ends when A is added a second time. In a two-folder
        // loop both folders report the cycle, and a folder that only leads into a loop is reported
        // as well.
        foreach (ImageItemViewModel folder in all.Where(i => i != null && OutlinerItemKinds.IsFolder(i.Kind)))
        {
            var seen = new HashSet<Guid> { folder.Id };
            Guid? current = folder.FolderId;
            while (current.HasValue)
            {
                if (!seen.Add(current.Value))
                {
                    errors.Add($"Folder cycle detected starting at '{folder.DisplayName}'.");
                    break;
                }
                if (!foldersById.TryGetValue(current.Value, out ImageItemViewModel? parent))
                {
                    errors.Add($"Folder '{folder.DisplayName}' references missing parent folder id {current.Value}.");
                    break;
                }
                if (!OutlinerItemKinds.IsFolder(parent.Kind))
                {
                    errors.Add($"Folder '{folder.DisplayName}' references non-folder '{parent.DisplayName}' as parent folder.");
                    break;
                }
                current = parent.FolderId;
            }
        }

        return new Report
        {
            FolderCount = all.Count(i => i != null && OutlinerItemKinds.IsFolder(i.Kind)),
            NestedFolderCount = nestedFolderCount,
            AssignedItemCount = assignedItemCount,
            Errors = errors
        };
    }

    /// <summary>
    /// Logs one summary line and then at most the first 12 error details.
    /// </summary>
    public static void LogIfBroken(IEnumerable<ImageItemViewModel>? items, string context)
    {
        Report report = Analyze(items);
        if (report.IsHealthy)
            return;

        AppLog.Warn(Src, context + ": " + report.Summary);
        foreach (string detail in report.Errors.Take(12))
            AppLog.Warn(Src, context + ": " + detail);
    }

    private static void RunSelfTests()
    {
        int pass = 0;
        int fail = 0;

        // A test passes when it returns without throwing. Any exception, including the one Require
        // throws, counts as a failure and is logged with the exception.
        void Check(string name, Action test)
        {
            try
            {
                test();
                pass++;
                AppLog.Info(Src, "PASS: " + name);
            }
            catch (Exception ex)
            {
                fail++;
                AppLog.Error(Src, "FAIL: " + name + " - " + ex.Message, ex);
            }
        }

        Check("HealthyNestedFolders", TestHealthyNestedFolders);
        Check("MissingFolderReferenceDetected", TestMissingFolderReferenceDetected);
        Check("FolderCycleDetected", TestFolderCycleDetected);
        Check("FolderParentIdDetected", TestFolderParentIdDetected);
        Check("ParentedToFolderDetected", TestParentedToFolderDetected);

        AppLog.Info(Src, $"Folder regression checks complete: {pass} passed, {fail} failed.");
    }

    /// <summary>
    /// Root ← ChildFolder ← Image gives 2 folders, 1 nested folder (ChildFolder), 1 assigned item
    /// (Image) and no errors.
    /// </summary>
    private static void TestHealthyNestedFolders()
    {
        var root = NewItem(ImageItemViewModel.BoardObjectKind.Folder, "Root");
        var child = NewItem(ImageItemViewModel.BoardObjectKind.Folder, "ChildFolder");
        child.FolderId = root.Id;
        var image = NewItem(ImageItemViewModel.BoardObjectKind.Image, "Image");
        image.FolderId = child.Id;

        var report = Analyze(new[] { root, child, image });
        Require(report.IsHealthy, "Expected healthy report.");
        Require(report.FolderCount == 2, $"Expected 2 folders, got {report.FolderCount}.");
        Require(report.NestedFolderCount == 1, $"Expected 1 nested folder, got {report.NestedFolderCount}.");
        Require(report.AssignedItemCount == 1, $"Expected 1 assigned item, got {report.AssignedItemCount}.");
    }

    private static void TestMissingFolderReferenceDetected()
    {
        var image = NewItem(ImageItemViewModel.BoardObjectKind.Image, "Image");
        // A fresh Guid matches no item in the list, so the missing-folder branch fires.
        image.FolderId = Guid.NewGuid();
        var report = Analyze(new[] { image });
        Require(!report.IsHealthy, "Expected missing folder reference to be reported.");
        Require(report.Errors.Any(e => e.Contains("missing folder id", StringComparison.OrdinalIgnoreCase)), "Expected missing folder error.");
    }

    private static void TestFolderCycleDetected()
    {
        var a = NewItem(ImageItemViewModel.BoardObjectKind.Folder, "A");
        var b = NewItem(ImageItemViewModel.BoardObjectKind.Folder, "B");
        a.FolderId = b.Id;
        // Each folder points at the other, so the chain walk adds an id twice.
        b.FolderId = a.Id;
        var report = Analyze(new[] { a, b });
        Require(!report.IsHealthy, "Expected folder cycle to be reported.");
        Require(report.Errors.Any(e => e.Contains("cycle", StringComparison.OrdinalIgnoreCase)), "Expected cycle error.");
    }

    private static void TestFolderParentIdDetected()
    {
        var folder = NewItem(ImageItemViewModel.BoardObjectKind.Folder, "Folder");
        // The random ParentId triggers the folder-ParentId error. The canvas-parented check stays
        // silent because that parent does not exist.
        folder.ParentId = Guid.NewGuid();
        var report = Analyze(new[] { folder });
        Require(!report.IsHealthy, "Expected folder ParentId misuse to be reported.");
        Require(report.Errors.Any(e => e.Contains("ParentId", StringComparison.OrdinalIgnoreCase)), "Expected ParentId error.");
    }

    private static void TestParentedToFolderDetected()
    {
        var folder = NewItem(ImageItemViewModel.BoardObjectKind.Folder, "Folder");
        var image = NewItem(ImageItemViewModel.BoardObjectKind.Image, "Image");
        // The image's ParentId resolves to an existing folder, which is exactly the
        // canvas-parented case.
        image.ParentId = folder.Id;
        var report = Analyze(new[] { folder, image });
        Require(!report.IsHealthy, "Expected canvas child-of-folder misuse to be reported.");
        Require(report.Errors.Any(e => e.Contains("canvas-parented to folder", StringComparison.OrdinalIgnoreCase)), "Expected child-of-folder error.");
    }

    /// <summary>
    /// Builds a minimal 1x1 item with an empty path and a fresh id.
    /// </summary>
    private static ImageItemViewModel NewItem(ImageItemViewModel.BoardObjectKind kind, string name) =>
        new("", default, 1, 1, false, false, false, null)
        {
            Kind = kind,
            Name = name,
            Id = Guid.NewGuid()
        };

    /// <summary>
    /// Reports a failure by throwing, which Check turns into a FAIL log entry.
    /// </summary>
    private static void Require(bool condition, string message)
    {
        if (!condition)
            throw new InvalidOperationException(message);
    }

    public sealed class Report
    {
        public int FolderCount { get; init; }
        public int NestedFolderCount { get; init; }
        public int AssignedItemCount { get; init; }
        /// <summary>
        /// Defaults to an empty array, so a Report built without Errors is healthy.
        /// </summary>
        public IReadOnlyList<string> Errors { get; init; } = Array.Empty<string>();
        public bool IsHealthy => Errors.Count == 0;
        /// <summary>
        /// Uses the same count fields in both forms; only the leading part switches between
        /// "Healthy" and the issue count.
        /// </summary>
        public string Summary =>
            IsHealthy
                ? $"Healthy · folders {FolderCount} · nested {NestedFolderCount} · assigned {AssignedItemCount}"
                : $"{Errors.Count} issue(s) · folders {FolderCount} · nested {NestedFolderCount} · assigned {AssignedItemCount}";
    }
}
