/*
 * Carries the server's operation-rejection message as the event data for a session conflict.
 */
using InRef.Collaboration.Protocol;

namespace InRef.ViewModels;

internal sealed class CollaborationSessionConflictEventArgs(ServerOperationRejectMessage rejection) : EventArgs
{
    public ServerOperationRejectMessage Rejection { get; } = rejection;
}
