/*
 * Settings for one package save: save kind, base package, whether existing blobs are kept (on by
 * default), an optional encryption choice and a password.
 */
namespace InRef.Services.Package;

internal sealed class InRefPackageWriteOptions
{
    public InRefPackageSaveKind SaveKind { get; set; }
    public string? BasePackagePath { get; set; }
    public bool PreserveExistingBlobs { get; set; } = true;
    public bool? EncryptPackage { get; set; }
    public string? Password { get; set; }
}
