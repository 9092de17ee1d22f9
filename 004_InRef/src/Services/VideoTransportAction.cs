/*
 * Video transport commands: toggle play and pause, seek, or restart.
 */
namespace InRef.Services;

public enum VideoTransportAction
{
    TogglePlayPause,
    Seek,
    Restart
}
