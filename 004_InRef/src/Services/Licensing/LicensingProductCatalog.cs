/*
 * Builds licence product descriptions and maps tier names in both directions. Each factory returns
 * a new product with fixed ids, names and descriptions. The seat-taking factories differ in how
 * they treat the seat count. CreateForTier routes an AccountTier to a factory, with Basic as the
 * fallback. ParseTier and GetTierName convert between loose text and the enum, and unknown input
 * becomes Basic in both.
 */
using InRef.Models.Licensing;

namespace InRef.Services.Licensing;

public static class LicensingProductCatalog
{
    public static LicenceProduct CreateBasic()
    {
        return new LicenceProduct
        {
            ProductId = "inref-basic",
            DisplayName = "InRef Basic",
            EditionName = "Basic",
            Description = "Core InRef tools for local boards",
            IsStudioProduct = false,
            SeatLimit = 1
        };
    }

    public static LicenceProduct CreateFree()
    {
        return new LicenceProduct
        {
            ProductId = "inref-free",
            DisplayName = "InRef Free",
            EditionName = "Free",
            Description = "Free edition",
            IsStudioProduct = false,
            SeatLimit = 1
        };
    }

    public static LicenceProduct CreateProPersonal()
    {
        return new LicenceProduct
        {
            ProductId = "inref-pro-personal",
            DisplayName = "InRef Pro Personal",
            EditionName = "Pro Personal",
            Description = "Single-user professional edition",
            IsStudioProduct = false,
            SeatLimit = 1
        };
    }

    /// <summary>
    /// The seat count is stored exactly as given, with no lower bound, unlike CreateStudio and
    /// CreateDev.
    /// </summary>
    public static LicenceProduct CreateProStudio(int seatLimit)
    {
        return new LicenceProduct
        {
            ProductId = "inref-pro-studio",
            DisplayName = "InRef Pro Studio",
            EditionName = "Pro Studio",
            Description = "Studio edition with assignable seats",
            IsStudioProduct = true,
            SeatLimit = seatLimit
        };
    }

    /// <summary>
    /// Seat counts below 1 are raised to 1, so 0 or -5 become 1.
    /// </summary>
    public static LicenceProduct CreateStudio(int seatLimit)
    {
        return new LicenceProduct
        {
            ProductId = "inref-studio",
            DisplayName = "InRef Studio",
            EditionName = "Studio",
            Description = "Business edition with assignable seats",
            IsStudioProduct = true,
            SeatLimit = Math.Max(1, seatLimit)
        };
    }

    /// <summary>
    /// The product is marked as a studio product only when more than one seat is requested. A
    /// seatLimit of 0 gives one seat and a non-studio product.
    /// </summary>
    public static LicenceProduct CreateDev(int seatLimit = 1)
    {
        return new LicenceProduct
        {
            ProductId = "inref-dev",
            DisplayName = "InRef Dev",
            EditionName = "Dev",
            Description = "Developer edition with access to all InRef capabilities",
            IsStudioProduct = seatLimit > 1,
            SeatLimit = Math.Max(1, seatLimit)
        };
    }

    /// <summary>
    /// Pro always maps to the single-seat personal product and ignores seatLimit. Basic and any
    /// other value fall back to the Basic product, and the free product is never produced here.
    /// </summary>
    public static LicenceProduct CreateForTier(AccountTier tier, int seatLimit = 1)
    {
        return tier switch
        {
            AccountTier.Pro => CreateProPersonal(),
            AccountTier.Studio => CreateStudio(seatLimit),
            AccountTier.Dev => CreateDev(seatLimit),
            _ => CreateBasic()
        };
    }

    /// <summary>
    /// Input is trimmed and lowercased before matching. For example, " Business " maps to Studio
    /// and "Developer" maps to Dev, while null, empty or unrecognised text maps to Basic.
    /// </summary>
    public static AccountTier ParseTier(string? value)
    {
        return (value ?? "")
            .Trim()
            .ToLowerInvariant() switch
        {
            "pro" => AccountTier.Pro,
            "studio" or "business" => AccountTier.Studio,
            "dev" or "developer" or "pro-development" => AccountTier.Dev,
            _ => AccountTier.Basic
        };
    }

    /// <summary>
    /// Any tier without its own case, Basic included, is named "Basic".
    /// </summary>
    public static string GetTierName(AccountTier tier)
    {
        return tier switch
        {
            AccountTier.Pro => "Pro",
            AccountTier.Studio => "Studio",
            AccountTier.Dev => "Dev",
            _ => "Basic"
        };
    }
}
