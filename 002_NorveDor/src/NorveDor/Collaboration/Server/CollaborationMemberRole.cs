/*
 * Ranks member roles with explicit values 1 to 3; zero, the enum default, matches no named role.
 */
using InRef.Collaboration.Protocol;

namespace NorveDor.Collaboration.Server;

internal enum CollaborationMemberRole
{
    Viewer = 1,

    Editor = 2,

    Owner = 3,
}
