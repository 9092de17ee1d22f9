/*
 * Where a video comes from; Unknown, value zero, is the default.
 */
namespace InRef.Services;

public enum VideoSourceKind : byte
{
    Unknown,
    WebEmbed,
    DirectUrl,
    LocalFile
}
