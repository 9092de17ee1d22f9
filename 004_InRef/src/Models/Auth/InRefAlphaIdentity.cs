/*
 * DisplayName is joined at compile time into "InRef Alpha 0.01 — Closed Alpha".
 */
namespace InRef.Models.Auth;

public static class InRefAlphaIdentity
{
    public const string ReleaseLabel = "Alpha 0.01 — Closed Alpha";
    public const string DisplayName = "InRef " + ReleaseLabel;
}
