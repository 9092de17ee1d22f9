/*
 * Reads, writes and deletes a secret by target name; Read's result is nullable.
 */
namespace InRef.Services.Auth;

internal interface IWindowsCredentialStore
{
    string? Read(string target);
    void Write(string target, string secret);
    void Delete(string target);
}
