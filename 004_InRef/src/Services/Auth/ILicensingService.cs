/*
 * Reads account and entitlement snapshots for a session, and assigns seats by email or unassigns
 * them by seat id.
 */
using InRef.Models.Auth;
using InRef.Models.Licensing;

namespace InRef.Services.Auth;

public interface ILicensingService
{
    Account GetAccountSnapshot(AuthSessionState session);
    EntitlementSet GetEntitlements(AuthSessionState session);
    LicenceSeatAssignmentResult AssignSeat(AuthSessionState session, string email);
    LicenceSeatAssignmentResult UnassignSeat(AuthSessionState session, string seatId);
}
