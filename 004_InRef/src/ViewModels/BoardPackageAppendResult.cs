/*
 * Holds the outcome of appending a board package to a board. It is either a success that lists the
 * ids of the created board items, links and feedback notes, or a rejection that carries a failure
 * kind and a message. The two factory methods keep the counts in step with the id lists.
 */
namespace InRef.ViewModels;

public sealed class BoardPackageAppendResult
{
    public bool Success { get; init; }

    public BoardPackageAppendFailureKind FailureKind { get; init; }

    public string Message { get; init; } = string.Empty;

    public int AddedItemCount { get; init; }

    public int AddedLinkCount { get; init; }

    public int AddedFeedbackNoteCount { get; init; }

    public IReadOnlyList<Guid> CreatedBoardItemIds { get; init; } =
        Array.Empty<Guid>();

    public IReadOnlyList<Guid> CreatedLinkIds { get; init; } =
        Array.Empty<Guid>();

    public IReadOnlyList<Guid> CreatedFeedbackNoteIds { get; init; } =
        Array.Empty<Guid>();

    /// <summary>
    /// Each count is the length of its id list. For example, 3 item ids and 0 links give
    /// AddedItemCount 3 and AddedLinkCount 0. The lists are stored as passed.
    /// </summary>
    internal static BoardPackageAppendResult Completed(
        string message,
        IReadOnlyList<Guid> itemIds,
        IReadOnlyList<Guid> linkIds,
        IReadOnlyList<Guid> feedbackNoteIds) =>
        new()
        {
            Success = true,
            FailureKind = BoardPackageAppendFailureKind.None,
            Message = message,
            AddedItemCount = itemIds.Count,
            AddedLinkCount = linkIds.Count,
            AddedFeedbackNoteCount = feedbackNoteIds.Count,
            CreatedBoardItemIds = itemIds,
            CreatedLinkIds = linkIds,
            CreatedFeedbackNoteIds = feedbackNoteIds
        };

    /// <summary>
    /// A rejection leaves every count at 0 and every id list empty, so callers can read them
    /// without checking Success first.
    /// </summary>
    internal static BoardPackageAppendResult Rejected(
        BoardPackageAppendFailureKind kind,
        string message) =>
        new()
        {
            Success = false,
            FailureKind = kind,
            Message = message
        };
}
