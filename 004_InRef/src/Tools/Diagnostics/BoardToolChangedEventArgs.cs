/*
 * Event data for a switch between two board tools, carrying the old and new tool ids and display
 * names plus the moment the event object was built.
 */
namespace InRef.Tools.Diagnostics;

public sealed class BoardToolChangedEventArgs : EventArgs
{
    public BoardToolChangedEventArgs(
        BoardToolId previousToolId,
        BoardToolId nextToolId,
        string previousDisplayName,
        string nextDisplayName)
    {
        PreviousToolId = previousToolId;
        NextToolId = nextToolId;
        PreviousDisplayName = previousDisplayName;
        NextDisplayName = nextDisplayName;
        // Taken from the clock when the arguments are constructed, in UTC, not passed in by the
        // caller.
        TimestampUtc = DateTime.UtcNow;
    }

    public DateTime TimestampUtc { get; }
    public BoardToolId PreviousToolId { get; }
    public BoardToolId NextToolId { get; }
    public string PreviousDisplayName { get; }
    public string NextDisplayName { get; }
}
