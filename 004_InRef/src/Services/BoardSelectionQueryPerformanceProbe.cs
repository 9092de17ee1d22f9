/*
 * Fills a board with stroke items in one bulk load, then times four outliner and selection queries
 * with 0, 1 and 128 items selected. It returns the item count, the iteration count and per-query
 * averages as indented JSON. Measure warms each query up, then records mean time and
 * current-thread allocation per call. The board is cleared before the JSON is built.
 */
using System.Diagnostics;
using System.Text.Json;
using InRef.Models;
using InRef.ViewModels;

namespace InRef.Services;

public static class BoardSelectionQueryPerformanceProbe
{
    public static string Run(int itemCount = 10000, int iterations = 2_000)
    {
        // The lower bound of 128 keeps the largest selection count within Items, so the selection
        // loop never indexes below zero; for example, 50 becomes 128.
        itemCount = Math.Clamp(itemCount, 128, 100_000);
        iterations = Math.Clamp(iterations, 10, 100_000);
        BoardViewModel board = new(false);
        // Every item is added inside the bulk-load scope, and that scope is disposed before any
        // query is measured.
        using (IDisposable load = board.BeginBulkLoad(false, true))
        {
            for (int index = 0; index < itemCount; index++)
            {
                board.Add(
                    new ImageItemViewModel("", default, 32, 32, false, false, false, null)
                    {
                        Id = Guid.NewGuid(),
                        Kind = ImageItemViewModel.BoardObjectKind.Stroke,
                        Name = $"Stroke {index}"
                    },
                    false,
                    false);
            }
        }

        var results = new List<object>();
        foreach (int selectedCount in new[] { 0, 1, 128 })
        {
            using (board.BeginSelectionUpdateBatch())
            {
                board.ClearSelection();
                // Selects the last selectedCount items: with 10000 items and 128 selected, that is
                // indices 9872 to 9999. With 0 selected, the loop body never runs and the
                // selection stays cleared.
                for (int index = itemCount - selectedCount; index < itemCount; index++)
                    board.Items[index].IsSelected = true;
            }

            // Each query returns an int so that Measure can fold its result into the sink.
            results.Add(new
            {
                SelectedCount = selectedCount,
                VisibleSelectedWalk = Measure(() => board.OutlinerRows.Where(row => row.Item.IsSelected).ToList().Count, iterations),
                OrderedSelectedWalk = Measure(() => board.GetSelectedOutlinerRows().Count, iterations),
                DuplicateNameScan = Measure(() => board.GetOutlinerDuplicateNameCount(board.Items[itemCount - 1]), iterations),
                ContextActionPolicy = Measure(() => (int)EditorContextActionPolicy.GetJoinMode(board) +
                    (EditorContextActionPolicy.GetSingleRasterizableSelectionItem(board) is null ? 0 : 1), iterations),
            });
        }

        board.Clear();
        return JsonSerializer.Serialize(new { ItemCount = itemCount, Iterations = iterations, Results = results },
            new JsonSerializerOptions { WriteIndented = true });
    }

    /// <summary>
    /// Runs the query 100 times untimed first, then times `iterations` calls. Allocation counts
    /// only bytes allocated on the calling thread.
    /// </summary>
    private static object Measure(Func<int> query, int iterations)
    {
        // The sink adds up every query result and is reported with the timings, so each query's
        // return value is used.
        int sink = 0;
        for (int index = 0; index < 100; index++) sink += query();
        long allocated = GC.GetAllocatedBytesForCurrentThread();
        long started = Stopwatch.GetTimestamp();
        for (int index = 0; index < iterations; index++) sink += query();
        TimeSpan elapsed = Stopwatch.GetElapsedTime(started);
        long delta = GC.GetAllocatedBytesForCurrentThread() - allocated;
        // For example, 2000 iterations taking 30 ms in total report 15 microseconds each.
        return new
        {
            AverageMicroseconds = elapsed.TotalMicroseconds / iterations,
            AverageAllocatedBytes = (double)delta / iterations,
            Sink = sink,
        };
    }
}
