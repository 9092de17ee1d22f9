/*
 * Package save kinds, validation severities ranked Info < Warning < Error by value, and combinable
 * header flag bits.
 */
using InRef.Models.Auth;

namespace InRef.Services.Package;

internal enum InRefPackageSaveKind
{
    Full,
    AutosaveCheckpoint,
    AppendCheckpoint,
    Compact
}

internal enum InRefPackageValidationSeverity
{
    Info,
    Warning,
    Error
}

[System.Flags]
internal enum InRefPackageHeaderFlags
{
    None = 0,
    EncryptedPayloads = 0x0001,
    HasCheckpoints = 0x0002
}
