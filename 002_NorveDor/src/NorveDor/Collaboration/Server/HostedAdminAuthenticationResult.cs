/*
 * Names four admin authentication outcomes; Disabled takes value zero, so it is the default.
 */
namespace NorveDor.Collaboration.Server;

internal enum HostedAdminAuthenticationResult
{
    Disabled,
    InsecureTransport,
    Unauthorized,
    Accepted,
}
