/*
 * External launch target: a web address, an email or a local file.
 */
namespace InRef.Services;

internal enum ExternalLaunchTargetKind : byte
{
    Web,
    Email,
    LocalFile
}
