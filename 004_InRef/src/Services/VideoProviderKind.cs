/*
 * Video providers; Unknown, value zero, is the default.
 */
namespace InRef.Services;

public enum VideoProviderKind : byte
{
    Unknown,
    YouTube,
    DirectVideo
}
