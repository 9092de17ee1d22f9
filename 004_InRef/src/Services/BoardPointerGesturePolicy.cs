/*
 * Decides whether the mouse button that changed is the button that owns the current gesture.
 */
using System.Windows.Input;

namespace InRef.Services;

internal static class BoardPointerGesturePolicy
{
    internal static bool IsOwnerRelease(MouseButton ownerButton, MouseButton changedButton)
    {
        return ownerButton == changedButton;
    }
}
