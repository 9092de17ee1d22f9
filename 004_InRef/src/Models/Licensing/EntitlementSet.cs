namespace InRef.Models.Licensing;

/// <summary>
/// What the current licence allows. A feature missing from Features counts as disabled.
/// </summary>
public sealed class EntitlementSet
{
    public string ProductId { get; set; } = string.Empty;
    public string EditionName { get; set; } = string.Empty;
    public AccountTier Tier { get; set; }
    public bool HasProPlus { get; set; }
    public long TokenBalance { get; set; }
    public int SeatLimit { get; set; }
    public int UsedSeats { get; set; }
    public List<FeatureGate> Features { get; set; } = new();
}

/// <summary>
/// One feature switch; Limit is set only for limit keys such as "limits.maxBoardItems".
/// </summary>
public sealed class FeatureGate
{
    public string FeatureKey { get; set; } = string.Empty;
    public bool Enabled { get; set; }
    public int? Limit { get; set; }
}

/// <summary>
/// Answer to "may this action go ahead", with the counts it was judged on and a message for the
/// user when it may not.
/// </summary>
public sealed class FeatureGateDecision
{
    public bool Allowed { get; set; }
    public string FeatureKey { get; set; } = string.Empty;
    public int? Limit { get; set; }
    public int CurrentCount { get; set; }
    public int RequestedCount { get; set; }
    public string Message { get; set; } = string.Empty;
}

/// <summary>
/// Account is the fresh snapshot after the change, or null when none could be read.
/// </summary>
public sealed class LicenceSeatAssignmentResult
{
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
    public Account? Account { get; set; }
}
