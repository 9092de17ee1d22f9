/*
 * Explicit ranks of 0, 100 and 200 make Foreground compare above Normal, and Normal above
 * Background.
 */
namespace InRef.Systems.Shell.Application;

public enum EditorStatusActivityPriority
{
    Background = 0,
    Normal = 100,
    Foreground = 200
}
