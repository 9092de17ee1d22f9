/*
 * Sends one grant-administration request to a hosted server and prints the result. RunAsync first
 * calls Parse, which checks every argument and the endpoint before anything else happens, and only
 * then reads the admin token from the environment. BuildRequest maps the action to a method and
 * path under v1/admin/boards/{board}/grants. The request goes out with redirects and cookies
 * disabled. The response body is read with a 64 KiB cap and printed to stdout on success. On
 * failure only the status code goes to stderr, and the process returns exit code 1.
 */
using System.Net;
using System.IO;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;

namespace NorveDor.Collaboration.Server;

/// <summary>Out-of-band administration client for the hosted bearer-grant endpoints.</summary>
internal static class HostedGrantAdminCli
{
    /// <summary>
    /// Role and GrantId stay empty when their options are not given. Only the actions that use them
    /// check them.
    /// </summary>
    private sealed record AdminCommand(
        AdminAction Action,
        Uri Endpoint,
        string BoardId,
        string Role,
        string GrantId,
        string? Label);

    private enum AdminAction
    {
        List,
        Issue,
        SetRole,
        Revoke,
    }

    /// <summary>
    /// 64 * 1024 = 65,536 bytes. The cap applies both to a declared Content-Length and to the bytes
    /// actually read.
    /// </summary>
    private const int MaximumResponseBytes = 64 * 1024;

    public static async Task<int> RunAsync(string[] args, CancellationToken cancellationToken = default)
    {
        var command = Parse(args);
        var token = Environment.GetEnvironmentVariable(HostedCollaborationConfiguration.AdminTokenEnvironmentName);
        if (string.IsNullOrWhiteSpace(token))
        {
            throw new InvalidOperationException("Set NORVEDOR_COLLAB_ADMIN_TOKEN before using hosted grant administration.");
        }

        // Redirects are not followed. A 3xx status is not a success code, so RunAsync reports it
        // and returns 1.
        using var handler = new SocketsHttpHandler
        {
            AllowAutoRedirect = false,
            UseCookies = false,
        };
        // ValidateEndpoint always ends BaseAddress with '/', so relative paths such as
        // v1/admin/... resolve under the origin root.
        using var client = new HttpClient(handler)
        {
            BaseAddress = command.Endpoint,
            Timeout = TimeSpan.FromSeconds(30),
        };
        using var request = BuildRequest(command);
        request.Headers.Authorization = new ("Bearer", token);
        using HttpResponseMessage response = await client.SendAsync(
            request,
            HttpCompletionOption.ResponseHeadersRead,
            cancellationToken).ConfigureAwait(false);
        // The body is read before the status check. An oversized error body therefore throws
        // InvalidDataException instead of returning 1.
        string body = await ReadBoundedResponseAsync(response, cancellationToken).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            // Only the numeric status is written. The error body is discarded.
            await Console.Error.WriteLineAsync($"Administration request failed with HTTP {(int)response.StatusCode}.")
                .ConfigureAwait(false);
            return 1;
        }

        await Console.Out.WriteLineAsync(body).ConfigureAwait(false);
        return 0;
    }

    private static HttpRequestMessage BuildRequest(AdminCommand command)
    {
        // Board and grant ids are escaped before they go into the path.
        string escapedBoardId = Uri.EscapeDataString(command.BoardId);
        string relativePath = $"v1/admin/boards/{escapedBoardId}/grants";
        // List sends GET, Issue sends POST with role and label, SetRole sends PATCH to
        // .../grants/{grant} with role, and Revoke sends DELETE to the same grant path.
        return command.Action switch
        {
            AdminAction.List => new HttpRequestMessage(HttpMethod.Get, relativePath),
            AdminAction.Issue => WithJson(new HttpRequestMessage(HttpMethod.Post, relativePath),
                new { role = command.Role, label = command.Label }),
            AdminAction.SetRole => WithJson(new HttpRequestMessage(
                    HttpMethod.Patch,
                    $"{relativePath}/{Uri.EscapeDataString(command.GrantId)}"),
                new { role = command.Role }),
            AdminAction.Revoke => new HttpRequestMessage(
                HttpMethod.Delete,
                $"{relativePath}/{Uri.EscapeDataString(command.GrantId)}"),
            _ => throw new InvalidOperationException("The hosted administration action is invalid."),
        };
    }

    private static HttpRequestMessage WithJson(HttpRequestMessage request, object body)
    {
        request.Content = JsonContent.Create(body);
        return request;
    }

    private static AdminCommand Parse(string[] args)
    {
        if (args.Length == 0) {
            throw Usage();
        }

        // The action name is matched case-insensitively.
        AdminAction action = args[0].ToLowerInvariant() switch
        {
            "list" => AdminAction.List,
            "issue" => AdminAction.Issue,
            "set-role" => AdminAction.SetRole,
            "revoke" => AdminAction.Revoke,
            _ => throw Usage(),
        };

        string endpoint = string.Empty;
        string board = string.Empty;
        string role = string.Empty;
        string grantId = string.Empty;
        string? label = null;

        // Options are read as name/value pairs. Names are case-insensitive, values are kept as
        // typed, and a repeated option overwrites the earlier one: "--board a --board b" yields b.
        for (int index = 1; index < args.Length; index++)
        {
            string currentOption = args[index];
            // A trailing option with no value after it is rejected.
            if (index + 1 >= args.Length) {
                throw new ArgumentException($"Missing value after '{currentOption}'.");
            }
            string currentValue = args[++index];
            switch (currentOption.ToLowerInvariant())
            {
                case "--endpoint":
                    endpoint = currentValue;
                    break;
                case "--board":
                    board = currentValue;
                    break;
                case "--role":
                    role = currentValue;
                    break;
                case "--grant":
                    grantId = currentValue;
                    break;
                case "--label":
                    label = currentValue;
                    break;
                default:
                    throw new ArgumentException($"Unknown administration option '{currentOption}'.");
            }
        }

        if (!BoardIdRules.IsValid(board)) {
            throw new ArgumentException("--board must contain only letters, digits, '-' or '_'.");
        }
        // Roles must be exact lowercase, so "Owner" is rejected even though action and option
        // names ignore case.
        if (action is AdminAction.Issue or AdminAction.SetRole
            && role is not ("owner" or "editor" or "viewer")) {
            throw new ArgumentException("--role must be exactly owner, editor, or viewer.");
        }
        // Grant ids must be 16 to 64 ASCII letters, digits or hyphens. A 15-character id fails,
        // and so does one containing '_'.
        if (action is AdminAction.SetRole or AdminAction.Revoke
            && (grantId.Length is < 16 or > 64 || grantId.Any(
                character => !char.IsAsciiLetterOrDigit(character) && character != '-'))) {
            throw new ArgumentException("--grant is not a valid hosted grant id.");
        }
        // The label is optional. When it is omitted, Issue sends a null label.
        if (label is not null && (label.Length > 80 || label.Any(char.IsControl))) {
            throw new ArgumentException("--label may contain at most 80 non-control characters.");
        }

        // The endpoint is validated last, so board, role, grant and label errors are reported
        // before endpoint errors.
        return new AdminCommand(action, ValidateEndpoint(endpoint), board, role, grantId, label);
    }

    internal static Uri ValidateEndpoint(string value)
    {
        if (!Uri.TryCreate(value, UriKind.Absolute, out var uri)
            || uri.Scheme is not ("http" or "https")
            || !string.IsNullOrEmpty(uri.UserInfo)
            || !string.IsNullOrEmpty(uri.Query)
            || !string.IsNullOrEmpty(uri.Fragment)
            || uri.AbsolutePath is not ("" or "/")) {
            throw new ArgumentException("--endpoint must be an absolute HTTP(S) origin without credentials or a path.");
        }
        if (uri.Scheme == "http" && !IsLoopbackHost(uri.Host)) {
            throw new ArgumentException("Plain HTTP administration is permitted only for a loopback endpoint.");
        }
        // Trimming and then appending '/' leaves exactly one trailing slash.
        return new Uri(uri.GetLeftPart(UriPartial.Authority).TrimEnd('/') + "/", UriKind.Absolute);
    }

    /// <summary>
    /// Only the literal name "localhost" or a loopback IP literal counts. Other host names are
    /// treated as non-loopback without any lookup.
    /// </summary>
    private static bool IsLoopbackHost(string host) =>
        string.Equals(host, "localhost", StringComparison.OrdinalIgnoreCase)
        || IPAddress.TryParse(host, out var address) && IPAddress.IsLoopback(address);

    private static async Task<string> ReadBoundedResponseAsync(
        HttpResponseMessage response,
        CancellationToken cancellationToken)
    {
        // A missing Content-Length compares false and falls through to the streaming check below.
        if (response.Content.Headers.ContentLength > MaximumResponseBytes) {
            throw new InvalidDataException("The administration response exceeded the safe output limit.");
        }
        await using Stream source = await response.Content.ReadAsStreamAsync(cancellationToken)
            .ConfigureAwait(false);
        using var destination = new MemoryStream();
        byte[] buffer = new byte[4096];
        while (true)
        {
            int count = await source.ReadAsync(buffer.AsMemory(), cancellationToken).ConfigureAwait(false);
            if (count == 0) {
                break;
            }
            // The check runs before the write, so the buffer never passes the cap. With 65,000
            // bytes held, a 4,096-byte read gives 69,096, which is over 65,536 and throws.
            if (destination.Length + count > MaximumResponseBytes) {
                throw new InvalidDataException("The administration response exceeded the safe output limit.");
            }
            await destination.WriteAsync(buffer.AsMemory(0, count), cancellationToken).ConfigureAwait(false);
        }
        return Encoding.UTF8.GetString(destination.ToArray());
    }

    /// <summary>
    /// Usage returns the exception rather than throwing it, so callers can use it in throw
    /// statements and switch arms.
    /// </summary>
    private static ArgumentException Usage() =>
        new (
            "Usage: admin <list|issue|set-role|revoke> --endpoint <origin> --board <id> "
            + "[--role owner|editor|viewer] [--grant <id>] [--label <operator-label>]. "
            + "The administration token is read only from NORVEDOR_COLLAB_ADMIN_TOKEN.");
}
