/*
 * Reasons a board package append fails; None, the zero value, means no failure.
 */
namespace InRef.ViewModels;

public enum BoardPackageAppendFailureKind
{
    None,
    InvalidRequest,
    MissingPackage,
    UnlockCancelled,
    ReadFailed,
    DestinationChanged,
    EmptyBoard,
    BoardItemLimit,
    InvalidDocument,
    PackedAssetCollision,
    BoardBusy,
    Cancelled,
    AppendFailed
}
