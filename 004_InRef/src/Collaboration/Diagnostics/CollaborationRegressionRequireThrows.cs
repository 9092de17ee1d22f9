namespace InRef.Collaboration.Diagnostics;

public static partial class CollaborationInfrastructureRegressionChecks
{
    private static void RequireThrows<TException>(Action action, string message)
        where TException : Exception =>
        CollaborationRegressionRequire.Throws<TException>(action, message);
}

internal static partial class CollaborationPersistenceScopeRegressionChecks
{
    private static void RequireThrows<TException>(Action action, string message)
        where TException : Exception =>
        CollaborationRegressionRequire.Throws<TException>(action, message);
}

/// <summary>
/// Passes when the action throws TException (or a subtype); otherwise fails the check with the
/// message, keeping any other exception as the inner one.
/// </summary>
internal static class CollaborationRegressionRequire
{
    public static void Throws<TException>(Action action, string message)
        where TException : Exception
    {
        try
        {
            action();
        }
        catch (TException)
        {
            return;
        }
        catch (Exception exception)
        {
            throw new InvalidOperationException(message, exception);
        }
        throw new InvalidOperationException(message);
    }
}
