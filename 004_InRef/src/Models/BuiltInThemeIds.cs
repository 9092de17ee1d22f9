/*
 * Theme id strings; Default refers to Charcoal, so it equals "charcoal-arc".
 */
namespace InRef.Models;

public static class BuiltInThemeIds
{
    public const string Light = "light-arc";
    public const string Dark = "dark-arc";
    public const string Charcoal = "charcoal-arc";
    public const string Fantasy = "fantasy-arc";
    public const string Default = Charcoal;
}
