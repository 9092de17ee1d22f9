/*
 * Applies a list of items on the WPF dispatcher in short background-priority turns instead of one
 * long call. Each turn stops after 32 items or about 2 ms, whichever comes first, then yields
 * before the next turn is queued.
 */
using System.Diagnostics;
using System.Windows.Threading;

namespace InRef.ViewModels;

internal static class CollaborationUiWork
{
    internal const int MaximumItemsPerTurn = 32;
    internal static readonly TimeSpan TurnBudget = TimeSpan.FromMilliseconds(2);

    internal static async Task ApplyAsync<T>(
        Dispatcher dispatcher,
        IReadOnlyList<T> items,
        Action<T> apply,
        CancellationToken cancellationToken)
    {
        // The dispatcher lambda captures and advances index. Each turn is awaited before the loop
        // checks again, so only one turn uses it at a time.
        var index = 0;
        while (index < items.Count)
        {
            cancellationToken.ThrowIfCancellationRequested();
            await dispatcher.InvokeAsync(() =>
            {
                var started = Stopwatch.GetTimestamp();
                var applied = 0;
                // The do-while applies at least one item even when the budget is already spent, so
                // the outer loop always moves forward. With 100 fast items, the turns apply 32,
                // 32, 32 and 4.
                do
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    apply(items[index++]);
                    applied++;
                } while (index < items.Count && applied < MaximumItemsPerTurn && Stopwatch.GetElapsedTime(started) < TurnBudget);
            }, DispatcherPriority.Background, cancellationToken).Task.ConfigureAwait(false);
        }
    }
}
