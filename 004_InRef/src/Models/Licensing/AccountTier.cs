namespace InRef.Models.Licensing;

/// <summary>
/// Product tiers of an account.
/// </summary>
public enum AccountTier
{
    /// <summary>
    /// Basic is 0, so an account with no tier set reads as Basic.
    /// </summary>
    Basic,
    Pro,
    Studio,
    Dev,
    Enterprise
}
