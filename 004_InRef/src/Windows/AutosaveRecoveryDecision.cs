/*
 * Autosave choice: ignore, discard or restore; Ignore is zero.
 */
namespace InRef.Windows;

public enum AutosaveRecoveryDecision
{
    Ignore,
    Discard,
    Restore
}
