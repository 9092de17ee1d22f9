/*
 * Exposes an HTTP API for listing, issuing, re-roling and revoking invite grants on the one board
 * this server hosts. Every handler passes the same gate first. Authorize sets no-cache headers and
 * turns the authenticator's verdict into a rejection, and then IsHostedBoard requires the route
 * board id to match the configured board. The mutating handlers then read a size-capped JSON body,
 * parse the wire role and call BoardInviteTokenRegistry. When the registry reports a real change,
 * BoardRoomRegistry drops the sessions bound to that grant and the change is logged.
 */
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Primitives;

namespace NorveDor.Collaboration.Server;

/// <summary>
/// Maps the hosted-board administration routes. In the default off mode these
/// routes are not registered, and a disabled authenticator answers 404 before
/// the request body is inspected. The secret itself is consumed only by the
/// authenticator, and grant tokens cross this boundary only as response values.
/// </summary>
internal static class HostedGrantAdministrationEndpoints
{
    /// <summary>
    /// Caps both the declared Content-Length and the bytes actually read in ReadBodyAsync, so a
    /// 4097-byte body is refused even when no length header is sent.
    /// </summary>
    private const int MaximumRequestBytes = 4096;

    public static void Map(WebApplication app, CollaborationServerOptions options)
    {
        // Managed agent sessions never expose hosted-board administration. When
        // hosted mode is disabled, returning before route registration keeps
        // these endpoints entirely opt-in.
        if (options.ManagedRuntime || string.IsNullOrWhiteSpace(options.AdminToken))
        {
            return;
        }

        // Handler parameters bind by name: boardId and grantId come from the route template,
        // HttpContext is supplied by the framework, and the registries, authenticator and options
        // come from the service container.
        app.MapGet(
            "/v1/admin/boards/{boardId}/grants",
            ListAsync);
        app.MapPost("/v1/admin/boards/{boardId}/grants", IssueAsync);
        // PATCH on a single grant changes its role and is registered through MapMethods with an
        // explicit method list.
        app.MapMethods(
            "/v1/admin/boards/{boardId}/grants/{grantId}",
            new[] { HttpMethods.Patch },
            SetRoleAsync);
        app.MapDelete("/v1/admin/boards/{boardId}/grants/{grantId}", RevokeAsync);
    }

    /// <summary>
    /// Does only synchronous work and wraps each result in Task.FromResult. Authorization runs
    /// before the board check, so a caller without a valid token gets the authenticator's answer
    /// whatever board id they name.
    /// </summary>
    private static Task<IResult> ListAsync(
        HttpContext context,
        string boardId,
        BoardInviteTokenRegistry grants,
        HostedAdminAuthenticator authenticator,
        CollaborationServerOptions options)
    {
        IResult? rejected = Authorize(context, authenticator);
        if (rejected is not null)
        {
            return Task.FromResult(rejected);
        }

        if (!IsHostedBoard(boardId, options))
        {
            return Task.FromResult(Results.NotFound());
        }

        // Each summary is projected through ToResponse, which adds an active flag derived from
        // RevokedAt. No token value appears in this listing.
        object[] grantsResponse = grants.List(boardId).Select(ToResponse).ToArray();
        return Task.FromResult<IResult>(Results.Json(
            new
            {
                boardId,
                grants = grantsResponse
            }));
    }

    /// <summary>
    /// Maps outcomes to status codes: body, JSON and registry argument errors become 400, a
    /// registry InvalidOperationException becomes 409, and success becomes 201 carrying the new
    /// token.
    /// </summary>
    private static async Task<IResult> IssueAsync(
        HttpContext context,
        string boardId,
        BoardInviteTokenRegistry grants,
        HostedAdminAuthenticator authenticator,
        CollaborationServerOptions options,
        ILoggerFactory loggerFactory)
    {
        IResult? rejected = Authorize(context, authenticator);
        if (rejected is not null)
        {
            return rejected;
        }

        if (!IsHostedBoard(boardId, options))
        {
            return Results.NotFound();
        }

        HostedGrantMutationRequest? request;
        try
        {
            // ReadBodyAsync throws InvalidDataException for an oversized or empty body.
            // JsonException covers malformed JSON and properties the request type does not
            // declare.
            request = await ReadBodyAsync<HostedGrantMutationRequest>(context)
                .ConfigureAwait(false);
        }
        catch (InvalidDataException exception)
        {
            return BadRequest(exception.Message);
        }
        catch (JsonException)
        {
            return BadRequest("The administration request is not valid JSON.");
        }

        // request is null when the body is the JSON literal null. Role matching is case-sensitive,
        // so "Owner" is rejected here.
        if (request is null || !TryParseRole(request.Role, out CollaborationMemberRole role))
        {
            return BadRequest("role must be exactly 'owner', 'editor', or 'viewer'.");
        }

        HostedGrantIssue issue;
        try
        {
            // Messages from the registry's ArgumentException are passed to the client as a 400,
            // and its InvalidOperationException is reported as a 409 conflict.
            issue = grants.Issue(boardId, role, request.Label);
        }
        catch (ArgumentException exception)
        {
            return BadRequest(exception.Message);
        }
        catch (InvalidOperationException exception)
        {
            return Results.Json(
                new { error = exception.Message },
                statusCode: StatusCodes.Status409Conflict);
        }

        // The log entry records the grant id, board and role but not the token.
        ILogger logger = loggerFactory.CreateLogger("HostedGrantAdministration");
        logger.LogInformation(
            "Issued hosted grant {GrantId} for board {BoardId} with role {Role}.",
            issue.Grant.GrantId,
            boardId,
            role);

        // The raw token is returned only in this response, alongside the grant projection, which
        // itself carries no token.
        return Results.Json(
            new
            {
                grant = ToResponse(issue.Grant),
                token = issue.Token,
                tokenShownOnce = true
            },
            statusCode: StatusCodes.Status201Created);
    }

    /// <summary>
    /// Validates and parses the body exactly as IssueAsync does, then applies the role through the
    /// registry and invalidates live sessions only when something changed.
    /// </summary>
    private static async Task<IResult> SetRoleAsync(
        HttpContext context,
        string boardId,
        string grantId,
        BoardInviteTokenRegistry grants,
        BoardRoomRegistry rooms,
        HostedAdminAuthenticator authenticator,
        CollaborationServerOptions options,
        ILoggerFactory loggerFactory)
    {
        IResult? rejected = Authorize(context, authenticator);
        if (rejected is not null)
        {
            return rejected;
        }

        if (!IsHostedBoard(boardId, options))
        {
            return Results.NotFound();
        }

        HostedGrantMutationRequest? request;
        try
        {
            request = await ReadBodyAsync<HostedGrantMutationRequest>(context)
                .ConfigureAwait(false);
        }
        catch (InvalidDataException exception)
        {
            return BadRequest(exception.Message);
        }
        catch (JsonException)
        {
            return BadRequest("The administration request is not valid JSON.");
        }

        if (request is null || !TryParseRole(request.Role, out CollaborationMemberRole role))
        {
            return BadRequest("role must be exactly 'owner', 'editor', or 'viewer'.");
        }

        HostedGrantSummary grant;
        bool changed;
        try
        {
            // A false return and an ArgumentException from the registry both surface as 404, so
            // unknown and unusable grant ids look the same to the caller.
            if (!grants.TrySetRole(boardId, grantId, role, out grant, out changed))
            {
                return Results.NotFound();
            }
        }
        catch (ArgumentException)
        {
            return Results.NotFound();
        }

        // Checked on the summary that TrySetRole produced, so a revoked grant answers 409 instead
        // of returning its summary.
        if (grant.RevokedAt.HasValue)
        {
            return Results.Json(
                new { error = "A revoked grant cannot be changed." },
                statusCode: StatusCodes.Status409Conflict);
        }

        // When the registry reports no change, no invalidation or log entry occurs, and the
        // response is still 200 with changed set to false.
        if (changed)
        {
            // Invalidate the cached sessions bound to this grant.
            await rooms.InvalidateHostedGrantAsync(
                    boardId,
                    grantId,
                    CancellationToken.None)
                .ConfigureAwait(false);

            ILogger logger = loggerFactory.CreateLogger("HostedGrantAdministration");
            logger.LogInformation(
                "Changed hosted grant {GrantId} for board {BoardId} to role {Role}.",
                grantId,
                boardId,
                role);
        }

        return Results.Json(new
        {
            grant = ToResponse(grant),
            changed
        });
    }

    /// <summary>
    /// Reads no request body. Like SetRoleAsync, it invalidates sessions and logs only when the
    /// registry reports a change.
    /// </summary>
    private static async Task<IResult> RevokeAsync(
        HttpContext context,
        string boardId,
        string grantId,
        BoardInviteTokenRegistry grants,
        BoardRoomRegistry rooms,
        HostedAdminAuthenticator authenticator,
        CollaborationServerOptions options,
        ILoggerFactory loggerFactory)
    {
        IResult? rejected = Authorize(context, authenticator);
        if (rejected is not null)
        {
            return rejected;
        }

        if (!IsHostedBoard(boardId, options))
        {
            return Results.NotFound();
        }

        HostedGrantSummary grant;
        bool changed;
        try
        {
            // A missing grant and an ArgumentException from the registry both map to 404.
            if (!grants.TryRevoke(boardId, grantId, out grant, out changed))
            {
                return Results.NotFound();
            }
        }
        catch (ArgumentException)
        {
            return Results.NotFound();
        }

        if (changed)
        {
            await rooms.InvalidateHostedGrantAsync(
                    boardId,
                    grantId,
                    CancellationToken.None)
                .ConfigureAwait(false);

            ILogger logger = loggerFactory.CreateLogger("HostedGrantAdministration");
            logger.LogInformation(
                "Revoked hosted grant {GrantId} for board {BoardId}.",
                grantId,
                boardId);
        }

        return Results.Json(new
        {
            grant = ToResponse(grant),
            changed
        });
    }

    /// <summary>
    /// The no-store, no-cache and nosniff headers are set before authenticating, so they accompany
    /// both rejections and the handler's eventual response.
    /// </summary>
    private static IResult? Authorize(
        HttpContext context,
        HostedAdminAuthenticator authenticator)
    {
        context.Response.Headers.CacheControl = "no-store";
        context.Response.Headers.Pragma = "no-cache";
        context.Response.Headers.XContentTypeOptions = "nosniff";

        // Any verdict other than the three named ones falls to the default arm and becomes a 401
        // bearer challenge.
        return authenticator.Authenticate(context) switch
        {
            HostedAdminAuthenticationResult.Accepted => null,
            HostedAdminAuthenticationResult.InsecureTransport => Results.Json(
                new
                {
                    error = "Hosted administration requires HTTPS or a direct loopback connection."
                },
                statusCode: StatusCodes.Status403Forbidden),
            HostedAdminAuthenticationResult.Disabled => Results.NotFound(),
            _ => Challenge(context)
        };
    }

    /// <summary>
    /// Adds a Bearer WWW-Authenticate header with the hosted-admin realm, then a JSON error body,
    /// and returns status 401.
    /// </summary>
    private static IResult Challenge(HttpContext context)
    {
        context.Response.Headers.WWWAuthenticate =
            "Bearer realm=\"norvedor-hosted-admin\"";
        return Results.Json(
            new
            {
                error = "A valid hosted administration bearer token is required."
            },
            statusCode: StatusCodes.Status401Unauthorized);
    }

    /// <summary>
    /// Three conditions must all hold: the id passes BoardIdRules, it equals the configured board
    /// ordinally, and managed runtime is off. For example, "Board1" against a configured "board1"
    /// yields 404.
    /// </summary>
    private static bool IsHostedBoard(string boardId, CollaborationServerOptions options) =>
        BoardIdRules.IsValid(boardId)
        && string.Equals(boardId, options.BoardId, StringComparison.Ordinal)
        && !options.ManagedRuntime;

    private static async Task<T?> ReadBodyAsync<T>(HttpContext context)
    {
        // A missing Content-Length compares as false here, so chunked bodies fall through to the
        // streaming limit below.
        if (context.Request.ContentLength > MaximumRequestBytes)
        {
            throw new InvalidDataException(
                $"The request body exceeds {MaximumRequestBytes} bytes.");
        }

        using var stream = new MemoryStream();
        byte[] buffer = new byte[1024];
        while (true)
        {
            int read = await context.Request.Body.ReadAsync(
                    buffer,
                    context.RequestAborted)
                .ConfigureAwait(false);
            if (read == 0)
            {
                break;
            }
            // Checked before writing, so the buffer never exceeds the cap. For example, 4000 bytes
            // already buffered plus a 1024-byte read gives 5024, which exceeds 4096 and throws.
            if (stream.Length + read > MaximumRequestBytes)
            {
                throw new InvalidDataException(
                    $"The request body exceeds {MaximumRequestBytes} bytes.");
            }
            await stream.WriteAsync(buffer.AsMemory(0, read), context.RequestAborted)
                .ConfigureAwait(false);
        }

        // An empty body throws here rather than being handed to the deserializer.
        if (stream.Length == 0)
        {
            throw new InvalidDataException("A JSON request body is required.");
        }

        byte[] json = stream.ToArray();
        // The web defaults match property names case-insensitively in camelCase. Nesting deeper
        // than 8 and any unmapped member raise JsonException.
        return JsonSerializer.Deserialize<T>(
            json,
            new JsonSerializerOptions(JsonSerializerDefaults.Web)
            {
                MaxDepth = 8,
                UnmappedMemberHandling =
                    System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow
            });
    }

    /// <summary>
    /// Only the three exact lowercase strings map to a role, and any other input, including null,
    /// takes the default arm. Success is reported by comparing the mapped value against the enum's
    /// default.
    /// </summary>
    private static bool TryParseRole(
        string? value,
        out CollaborationMemberRole role)
    {
        role = value switch
        {
            "owner" => CollaborationMemberRole.Owner,
            "editor" => CollaborationMemberRole.Editor,
            "viewer" => CollaborationMemberRole.Viewer,
            _ => default
        };
        return role is not default(CollaborationMemberRole);
    }

    /// <summary>
    /// Inverse of TryParseRole for responses. A role outside the three named members throws
    /// InvalidOperationException.
    /// </summary>
    private static string ToWireRole(CollaborationMemberRole role) => role switch
    {
        CollaborationMemberRole.Owner => "owner",
        CollaborationMemberRole.Editor => "editor",
        CollaborationMemberRole.Viewer => "viewer",
        _ => throw new InvalidOperationException("The hosted grant role is invalid.")
    };


    /// <summary>
    /// active is true exactly when RevokedAt is null. The remaining fields are copied from the
    /// summary as they are.
    /// </summary>
    private static object ToResponse(HostedGrantSummary grant) => new
    {
        grantId = grant.GrantId,
        role = ToWireRole(grant.Role),
        label = grant.Label,
        origin = grant.Origin,
        createdAt = grant.CreatedAt,
        updatedAt = grant.UpdatedAt,
        revokedAt = grant.RevokedAt,
        active = grant.RevokedAt is null
    };

    /// <summary>
    /// Uses the same { error } body shape as the 401, 403 and 409 responses, so clients read
    /// failures in one way.
    /// </summary>
    private static IResult BadRequest(string message) => Results.Json(
        new { error = message },
        statusCode: StatusCodes.Status400BadRequest);

    /// <summary>
    /// Role defaults to an empty string, so a body that omits role fails TryParseRole and returns
    /// 400. Label is optional and passed through to Issue.
    /// </summary>
    private sealed class HostedGrantMutationRequest
    {
        public string Role { get; set; } = string.Empty;
        public string? Label { get; set; }
    }
}
