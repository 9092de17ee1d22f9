/*
 * Value types a theme token can hold, from doubles to strings.
 */
namespace InRef.Theming;

public enum ThemeTokenKind
{
    Double,
    Int32,
    Thickness,
    CornerRadius,
    String
}
