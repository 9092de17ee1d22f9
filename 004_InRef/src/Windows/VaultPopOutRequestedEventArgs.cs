using System.Windows;

namespace InRef.Windows;

/// <summary>Carries native drag-out intent from an embedded Vault to its window shell.</summary>
internal sealed class VaultPopOutRequestedEventArgs : EventArgs
{
    /// <summary>
    /// ScreenPosition is in screen coordinates. GrabOffset is the pointer's offset within the
    /// dragged content, used to place the popped-out window under the cursor.
    /// </summary>
    public VaultPopOutRequestedEventArgs(bool beginDrag, Point screenPosition, Point grabOffset)
    {
        BeginDrag = beginDrag;
        ScreenPosition = screenPosition;
        GrabOffset = grabOffset;
    }

    public bool BeginDrag { get; }

    public Point ScreenPosition { get; }

    public Point GrabOffset { get; }
}
