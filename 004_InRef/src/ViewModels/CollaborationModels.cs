/*
 * Outcomes of asking to materialize a collaboration asset, and reasons follow mode changed, from a
 * selection or local input to disconnects.
 */
namespace InRef.ViewModels;

internal enum CollaborationAssetMaterializationRequestResult
{
    NotRequested,
    AlreadyPending,
    Started,
    CapacityExhausted
}

public enum CollaborationFollowChangeReason
{
    ParticipantSelected,
    UserStopped,
    LocalPointerMoved,
    LocalInput,
    ParticipantDisconnected,
    SessionDisconnected,
    BoardChanged
}
