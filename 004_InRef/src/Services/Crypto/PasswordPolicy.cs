/*
 * Validates a new password: not null or empty, not only whitespace, and 8 to 1024 UTF-16
 * characters long. Rules are checked in that order, so the first one broken supplies the message.
 * EnsureValidNewPassword turns a failure into an ArgumentException carrying that message.
 */
namespace InRef.Services.Crypto;

internal static class PasswordPolicy
{
    public const int MinimumLength = 8;
    public const int MaximumLength = 1024;

    public static bool TryValidateNewPassword(string? password, out string error)
    {
        if (string.IsNullOrEmpty(password))
        {
            error = "Enter a password first.";
            return false;
        }

        // Runs after the empty check, so an empty string gets the first message and a string of
        // only spaces gets this one.
        if (string.IsNullOrWhiteSpace(password))
        {
            error = "A password cannot contain only spaces.";
            return false;
        }

        if (password.Length < MinimumLength)
        {
            error = $"Use at least {MinimumLength} characters.";
            return false;
        }

        if (password.Length > MaximumLength)
        {
            // N0 formats the limit with the current culture's group separator, for example 1,024.
            error = $"Use no more than {MaximumLength:N0} characters.";
            return false;
        }

        error = string.Empty;
        return true;
    }

    public static void EnsureValidNewPassword(string? password, string parameterName)
    {
        if (!TryValidateNewPassword(password, out var error))
        {
            throw new ArgumentException(error, parameterName);
        }
    }
}
