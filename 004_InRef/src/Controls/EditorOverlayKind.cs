/*
 * Distinguishes the kinds of overlay an editor can show, such as drop-downs, popovers, submenus
 * and toasts.
 */
namespace InRef.Controls;

public enum EditorOverlayKind
{
    Generic,
    DropDown,
    AnchoredPopover,
    MenuSubmenu,
    Toast
}
