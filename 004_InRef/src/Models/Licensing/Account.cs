namespace InRef.Models.Licensing;

/// <summary>
/// Snapshot of the signed-in account: its product, the users and memberships it holds and, for
/// managers of a studio licence, its seats.
/// </summary>
public sealed class Account
{
    public string AccountId { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    public string PrimaryEmail { get; set; } = string.Empty;
    /// <summary>
    /// "individual" or "studio".
    /// </summary>
    public string AccountKind { get; set; } = string.Empty;
    public AccountTier Tier { get; set; }
    public bool HasProPlus { get; set; }
    public long TokenBalance { get; set; }
    public bool CanManageLicences { get; set; }
    public LicenceProduct Product { get; set; } = new();
    public List<AccountUser> Users { get; set; } = new();
    public List<AccountMembership> Memberships { get; set; } = new();
    public List<LicenceSeat> Seats { get; set; } = new();
}

public sealed class AccountUser
{
    public string UserId { get; set; } = string.Empty;
    public string Email { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
}

public sealed class AccountMembership
{
    public string MembershipId { get; set; } = string.Empty;
    public string AccountId { get; set; } = string.Empty;
    public string UserId { get; set; } = string.Empty;
    /// <summary>
    /// Lower-case role, e.g. "owner", "admin" or "member".
    /// </summary>
    public string Role { get; set; } = string.Empty;
}

/// <summary>
/// A seat is free while AssignedEmail is blank.
/// </summary>
public sealed class LicenceSeat
{
    public string SeatId { get; set; } = string.Empty;
    public int SeatIndex { get; set; }
    public string AssignedEmail { get; set; } = string.Empty;
    public string AssignedDisplayName { get; set; } = string.Empty;
    public DateTime? AssignedUtc { get; set; }
}

public sealed class LicenceProduct
{
    public string ProductId { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    public string EditionName { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public bool IsStudioProduct { get; set; }
    public int SeatLimit { get; set; }
}
