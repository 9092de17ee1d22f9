/*
 * Lists the lifecycle states a collaboration transport can report, from disconnected through
 * disposed.
 */
namespace InRef.Collaboration.Infrastructure;

public enum CollaborationTransportState
{
    Disconnected,
    Connecting,
    Connected,
    Closing,
    Disposed
}
