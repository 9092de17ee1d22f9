/*
 * Checks that a password remembered for a package path yields no session key when the header was
 * made from another password, and that the returned key is then empty.
 */
using InRef.Services.Crypto;
using Xunit;

namespace InRef.Tests.Services;

public class InRefPackageKeyServiceTests
{
    [Fact]
    public void SessionKeyIsRefusedWhenTheRememberedPasswordNoLongerMatchesTheHeader()
    {
        var packagePath = Path.Combine(Path.GetTempPath(), $"key-{Guid.NewGuid():N}.inref");
        var header = InRefPackageKeyService.CreateHeader("new password");
        InRefPackageKeyService.RememberPasswordForPath(packagePath, "old password");
        try
        {
            Assert.False(InRefPackageKeyService.TryGetSessionKey(packagePath, header, out var key));
            Assert.Empty(key);
        }
        finally
        {
            // Cleared in finally so a failing assertion still leaves no password remembered for
            // this path.
            InRefPackageKeyService.ForgetPasswordForPath(packagePath);
        }
    }
}
