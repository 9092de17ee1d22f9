/*
 * Serves as the process entry point. A first argument of admin, init or invite routes the
 * remaining arguments to a command-line tool. Otherwise it parses the options, runs a self-test if
 * one was requested, and then hosts the board until shutdown. Any exception becomes a single
 * NORVEDOR_COLLAB_FATAL JSON line on stderr with exit code 1.
 */
using System.Text.Json;

namespace NorveDor.Collaboration.Server;

internal static class Program
{
    public static async Task<int> Main(string[] args)
    {
        try
        {
            if (args.Length > 0 && string.Equals(args[0], "admin", StringComparison.OrdinalIgnoreCase))
            {
                return await HostedGrantAdminCli.RunAsync(args[1..]).ConfigureAwait(false);
            }
            if (args.Length > 0 && string.Equals(args[0], "init", StringComparison.OrdinalIgnoreCase))
                return await CollaborationServerSetupCli.RunInitAsync(args[1..]).ConfigureAwait(false);
            if (args.Length > 0 && string.Equals(args[0], "invite", StringComparison.OrdinalIgnoreCase))
                return await CollaborationServerSetupCli.RunInviteAsync(args[1..]).ConfigureAwait(false);
            var options = CollaborationServerOptions.Parse(args);
            if (options.SelfTest) return await CollaborationServerSelfTest.RunAsync().ConfigureAwait(false);
            if (options.AuthorizationSelfTest)
                return await CollaborationAuthorizationRegression.RunAsync().ConfigureAwait(false);
            // The lease is declared before the app, so it is held for the host's whole lifetime
            // and released only after the app has been disposed.
            using var processLease = CollaborationProcessLease.Acquire(options.DataPath, options.BoardId);
            await using var app = CollaborationServerHost.Build(options);
            await app.StartAsync().ConfigureAwait(false);
            // The ready line is printed only after StartAsync, because Kestrel publishes its bound
            // addresses once it has started.
            CollaborationServerHost.PrintReady(app, options);
            await app.WaitForShutdownAsync().ConfigureAwait(false);
            return 0;
        }
        catch (Exception exception)
        {
            // Only the message and exception type are written, with no stack trace.
            Console.Error.WriteLine("NORVEDOR_COLLAB_FATAL " +
                                    JsonSerializer.Serialize(new
                                    {
                                        message = exception.Message,
                                        exceptionType = exception.GetType().FullName
                                    }));
            return 1;
        }
    }
}
