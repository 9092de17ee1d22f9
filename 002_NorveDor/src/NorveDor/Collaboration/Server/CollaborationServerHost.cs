/*
 * Builds and runs the collaboration web host. Build turns the parsed options into singleton
 * services: invite grants, claim validation, optional managed tickets, request authentication,
 * file-backed stores, the room registry and idle shutdown. It then enables WebSockets and maps the
 * endpoints. After the host starts, GetBoundUrl reads the address Kestrel published and PrintReady
 * reports it. IdleShutdownCoordinator counts participants under one lock and stops the application
 * once nobody has been connected for IdleSeconds. Because StartAsync already arms that countdown,
 * a host that no one ever joins also stops.
 */
using System.Security.Cryptography;
using System.Net.WebSockets;
using System.Text.Json;
using InRef.Collaboration.Protocol;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace NorveDor.Collaboration.Server;

internal static class CollaborationServerHost
{
    public static WebApplication Build(CollaborationServerOptions options)
    {
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions
        {
            Args = [],
            ApplicationName = typeof(CollaborationServerHost).Assembly.FullName
        });
        // This only has an effect when the process runs as a Windows service; otherwise the host
        // runs as an ordinary console process.
        builder.Host.UseWindowsService(service =>
        {
            service.ServiceName = "NorveDor Collaboration Server";
        });
        builder.WebHost.UseUrls(options.ListenUrl);
        builder.WebHost.ConfigureKestrel(kestrel =>
        {
            // Every HTTP request body is capped at the blob size limit, so Kestrel rejects larger
            // uploads before they reach an endpoint.
            kestrel.Limits.MaxRequestBodySize = options.MaximumBlobBytes;
        });
        builder.Logging.ClearProviders();
        builder.Logging.AddSimpleConsole(console =>
        {
            console.SingleLine = true;
            console.TimestampFormat = "HH:mm:ss ";
        });
        builder.Services.AddSingleton(options);
        builder.Services.AddSingleton(_ => new HostedAdminAuthenticator(options.AdminToken));
        builder.Services.AddSingleton(serviceProvider =>
        {
            var registry = new BoardInviteTokenRegistry(options.DataPath);
            // In unmanaged mode the configured tokens become bootstrap grants on the configured
            // board. The editor invite is always registered, while the owner and viewer grants are
            // added only when their tokens are non-blank.
            if (!options.ManagedRuntime)
            {
                registry.EnsureBootstrapGrant(
                    options.BoardId,
                    options.InviteToken,
                    CollaborationMemberRole.Editor,
                    "Configured editor invitation");
                if (!string.IsNullOrWhiteSpace(options.OwnerToken))
                    registry.EnsureBootstrapGrant(
                        options.BoardId,
                        options.OwnerToken,
                        CollaborationMemberRole.Owner,
                        "Configured owner invitation");
                if (!string.IsNullOrWhiteSpace(options.ViewerInviteToken))
                    registry.EnsureBootstrapGrant(
                        options.BoardId,
                        options.ViewerInviteToken,
                        CollaborationMemberRole.Viewer,
                        "Configured viewer invitation");
            }
            return registry;
        });
        // When no account authority origin is configured, claims are checked against the
        // configured ProClaim value; otherwise they are checked over HTTP.
        builder.Services.AddSingleton<IProClaimValidator>(_ =>
            options.AccountAuthorityOrigin is null
                ? new ConfiguredProClaimValidator(options.ProClaim)
                : new HttpAccountEntitlementValidator(options.AccountAuthorityOrigin));
        if (options.ManagedRuntime)
        {
            builder.Services.AddSingleton(_ => new ManagedRuntimeTicketValidator(
                options.ManagedSigningDataPath,
                options.ManagedAllowedOrigins,
                options.ManagedAllowLoopbackWithoutOrigin,
                options.ManagedTicketIssuer,
                options.ManagedConnectionAudience));
        }
        // The ticket validator is registered only in managed mode, so it is resolved only then.
        // Resolving it unconditionally would throw in unmanaged mode.
        builder.Services.AddSingleton(serviceProvider => new CollaborationRequestAuthenticator(
            serviceProvider.GetRequiredService<BoardInviteTokenRegistry>(),
            serviceProvider.GetRequiredService<IProClaimValidator>(),
            options,
            options.ManagedRuntime
                ? serviceProvider.GetRequiredService<ManagedRuntimeTicketValidator>()
                : null));
        builder.Services.AddSingleton<IBoardEventStore>(_ => new FileBoardEventStore(
            options.DataPath,
            options.MaximumEntitiesPerBoard,
            options.MaximumDurableOperationReceiptsPerBoard));
        builder.Services.AddSingleton<IBlobStore>(_ => new FileBlobStore(options.DataPath));
        builder.Services.AddSingleton<BoardRoomRegistry>();
        // Each hosted service is added as a concrete singleton and then exposed through a factory.
        // This way the instance that receives Start and Stop is the same one other services
        // inject.
        builder.Services.AddSingleton<IHostedService>(serviceProvider =>
            serviceProvider.GetRequiredService<BoardRoomRegistry>());
        builder.Services.AddSingleton<IdleShutdownCoordinator>();
        builder.Services.AddSingleton<IHostedService>(serviceProvider =>
            serviceProvider.GetRequiredService<IdleShutdownCoordinator>());
        var app = builder.Build();
        // The server sends WebSocket keep-alive pings every 20 seconds on idle connections.
        app.UseWebSockets(new WebSocketOptions { KeepAliveInterval = TimeSpan.FromSeconds(20) });
        CollaborationEndpoints.Map(app);
        return app;
    }

    public static string GetBoundUrl(WebApplication app)
    {
        var addresses = app.Services.GetRequiredService<Microsoft.AspNetCore.Hosting.Server.IServer>()
            .Features.Get<Microsoft.AspNetCore.Hosting.Server.Features.IServerAddressesFeature>()
            ?.Addresses;
        // Sorting ordinally makes the choice deterministic when several addresses are bound. A
        // host with no published address throws instead of returning null.
        return addresses?.OrderBy(address => address, StringComparer.Ordinal).FirstOrDefault()
               ?? throw new InvalidOperationException("Kestrel did not publish a listen address.");
    }

    public static void PrintReady(WebApplication app, CollaborationServerOptions options)
    {
        // The ready payload carries the bound URL, board, process id and idle timeout as one JSON
        // object.
        var payload = new
        {
            url = GetBoundUrl(app),
            boardId = options.BoardId,
            pid = Environment.ProcessId,
            idleSeconds = options.IdleSeconds
        };
        // This ready line intentionally omits every credential and invite token.
        Console.WriteLine("NORVEDOR_COLLAB_READY " + JsonSerializer.Serialize(payload));
    }
}

internal sealed class IdleShutdownCoordinator : IHostedService, IDisposable
{
    private readonly IHostApplicationLifetime _lifetime;
    private readonly CollaborationServerOptions _options;
    private readonly ILogger<IdleShutdownCoordinator> _logger;
    private readonly object _gate = new();
    /// <summary>
    /// This is the cancellation source for the pending idle countdown, and it is null whenever no
    /// countdown is armed.
    /// </summary>
    private CancellationTokenSource? _idleTimer;
    private int _participants;
    /// <summary>
    /// Once this is set, Enter is ignored and no new countdown is armed.
    /// </summary>
    private bool _stopped;

    public IdleShutdownCoordinator(
        IHostApplicationLifetime lifetime,
        CollaborationServerOptions options,
        ILogger<IdleShutdownCoordinator> logger)
    {
        _lifetime = lifetime;
        _options = options;
        _logger = logger;
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        lock (_gate) ArmTimerLocked();
        return Task.CompletedTask;
    }

    public void Enter()
    {
        lock (_gate)
        {
            if (_stopped) return;
            // A new participant cancels any running countdown, so the host stays up while anyone
            // is connected.
            _participants++;
            CancelTimerLocked();
        }
    }

    public void Exit()
    {
        lock (_gate)
        {
            // The count is clamped at zero, so an unmatched Exit cannot go negative. For example,
            // after two Enter calls, one Exit leaves 1 with no timer, and the second Exit reaches
            // 0 and arms the countdown.
            if (_participants > 0) _participants--;
            if (_participants == 0) ArmTimerLocked();
        }
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        lock (_gate)
        {
            _stopped = true;
            CancelTimerLocked();
        }
        return Task.CompletedTask;
    }

    public void Dispose()
    {
        lock (_gate) CancelTimerLocked();
    }

    /// <summary>
    /// Callers must hold _gate. Each call restarts the countdown from the full IdleSeconds, and an
    /// IdleSeconds of zero or less disables idle shutdown entirely.
    /// </summary>
    private void ArmTimerLocked()
    {
        CancelTimerLocked();
        if (_stopped || _options.IdleSeconds <= 0 || _participants != 0) return;
        _idleTimer = new CancellationTokenSource();
        var token = _idleTimer.Token;
        _ = Task.Run(async () =>
        {
            try
            {
                await Task.Delay(TimeSpan.FromSeconds(_options.IdleSeconds), token)
                    .ConfigureAwait(false);
                lock (_gate)
                {
                    // These conditions are rechecked under the lock because an Enter, Stop or
                    // re-arm can run after the delay finishes but before the lock is taken.
                    if (token.IsCancellationRequested || _participants != 0 || _stopped) return;
                    _logger.LogInformation(
                        "Stopping collaboration host after {IdleSeconds} idle seconds.",
                        _options.IdleSeconds);
                    _lifetime.StopApplication();
                }
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested) { }
        });
    }

    private void CancelTimerLocked()
    {
        if (_idleTimer is null) return;
        // The delay is cancelled before the source is disposed, so a waiting countdown exits. The
        // captured token still reports cancellation after disposal.
        _idleTimer.Cancel();
        _idleTimer.Dispose();
        _idleTimer = null;
    }
}
