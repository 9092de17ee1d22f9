namespace NorveDor.Collaboration.Server;

internal static partial class CollaborationAuthorizationRegression
{
    /// <summary>Fails the regression unless the action throws TException (or a subclass).</summary>
    private static void Expect<TException>(Action action)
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
        throw new InvalidOperationException($"Expected {typeof(TException).Name} was not thrown.");
    }
}
