/*
 * Moves one step between two history stacks. The top of source is applied through the callback,
 * and only on success is it popped and current pushed onto destination, which is trimmed from its
 * oldest end.
 */
namespace InRef.Services;

internal static class HistoryStackTransition
{
    internal static bool TryApply<T>(List<T> source, List<T> destination, T current, int destinationLimit, Func<T, bool> tryApplyTarget)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(destination);
        ArgumentNullException.ThrowIfNull(tryApplyTarget);
        if (source.Count == 0) return false;
        T target = source[^1];
        if (!tryApplyTarget(target)) return false;
        source.RemoveAt(source.Count - 1);
        // A limit of zero or less empties destination without keeping current. With limit 2 and
        // destination [a,b], pushing c gives [b,c].
        if (destinationLimit <= 0) { destination.Clear(); return true; }
        destination.Add(current);
        while (destination.Count > destinationLimit) destination.RemoveAt(0);
        return true;
    }
}
