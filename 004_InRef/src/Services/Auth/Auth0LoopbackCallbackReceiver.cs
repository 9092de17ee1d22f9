using System.Net.Sockets;
using System.Text;

namespace InRef.Services.Auth;

/// <summary>
/// The parts of a browser request to the loopback redirect that sign-in needs.
/// </summary>
internal sealed record Auth0LoopbackCallback(string Method, string Path, string? Code, string? State, string? Error);

/// <summary>
/// Receives the browser's redirect after external sign-in on a loopback listener. Clients are
/// served one at a time; a client that sends something other than the expected callback gets an
/// error page and the wait goes on, and a client that stalls is dropped after its read timeout.
/// </summary>
internal static class Auth0LoopbackCallbackReceiver
{
    internal const string CallbackPath = "/callback/";
    private const int MaxRequestLineLength = 4096;
    private const int MaxHeaderBytes = 16 * 1024;
    private const int MaxHeaderCount = 32;

    /// <summary>
    /// Returns the first GET to the callback path that carries the expected state. Throws
    /// TimeoutException when none arrives within the timeout.
    /// </summary>
    internal static async Task<Auth0LoopbackCallback> WaitForCallbackAsync(
        TcpListener listener,
        string expectedState,
        TimeSpan timeout,
        TimeSpan clientReadTimeout)
    {
        using var overall = new CancellationTokenSource(timeout);
        while (true)
        {
            TcpClient client;
            try
            {
                client = await listener.AcceptTcpClientAsync(overall.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                throw new TimeoutException("The sign-in callback did not arrive in time.");
            }

            using (client)
            {
                var stream = client.GetStream();
                Auth0LoopbackCallback request;
                using (var perClient = CancellationTokenSource.CreateLinkedTokenSource(overall.Token))
                {
                    perClient.CancelAfter(clientReadTimeout);
                    try
                    {
                        request = await ReadCallbackAsync(stream, perClient.Token).ConfigureAwait(false);
                    }
                    catch (InvalidDataException)
                    {
                        await TryRespondAsync(stream, 400, "Bad Request", "This request was not accepted.").ConfigureAwait(false);
                        continue;
                    }
                    catch (Exception ex) when (ex is OperationCanceledException or IOException or SocketException)
                    {
                        // A stalled or broken client is dropped; the overall timeout is checked
                        // at the next accept.
                        continue;
                    }
                }

                if (!string.Equals(request.Method, "GET", StringComparison.Ordinal))
                {
                    await TryRespondAsync(stream, 405, "Method Not Allowed", "This request was not accepted.").ConfigureAwait(false);
                    continue;
                }
                if (!string.Equals(request.Path, CallbackPath, StringComparison.Ordinal))
                {
                    await TryRespondAsync(stream, 404, "Not Found", "This request was not accepted.").ConfigureAwait(false);
                    continue;
                }
                if (!string.Equals(request.State, expectedState, StringComparison.Ordinal))
                {
                    await TryRespondAsync(stream, 400, "Bad Request",
                        "This sign-in response was not accepted. Return to InRef and try again.").ConfigureAwait(false);
                    continue;
                }

                await TryRespondAsync(stream, 200, "OK", request.Error is null
                    ? "Sign-in complete. You can close this tab and return to InRef."
                    : "Sign-in was not completed. Return to InRef.").ConfigureAwait(false);
                return request;
            }
        }
    }

    /// <summary>
    /// Reads one request head and parses its query. Throws InvalidDataException for an over-long
    /// request line, over-size or too many headers, an incomplete head, or a repeated code, state
    /// or error parameter.
    /// </summary>
    internal static async Task<Auth0LoopbackCallback> ReadCallbackAsync(Stream stream, CancellationToken cancellationToken = default)
    {
        var head = await ReadHeadAsync(stream, cancellationToken).ConfigureAwait(false);
        var lines = head.Split("\r\n");
        var requestLine = lines[0];
        // The head ends with "\r\n\r\n", so the split leaves two empty entries after the headers.
        if (lines.Length - 3 > MaxHeaderCount)
            throw new InvalidDataException("The callback request has too many headers.");

        var parts = requestLine.Split(' ');
        if (parts.Length != 3 || parts[0].Length == 0 || !parts[1].StartsWith('/') || !parts[2].StartsWith("HTTP/1.", StringComparison.Ordinal))
            throw new InvalidDataException("The callback request line is malformed.");

        var target = parts[1];
        var queryStart = target.IndexOf('?');
        var path = queryStart < 0 ? target : target[..queryStart];
        string? code = null, state = null, error = null;
        if (queryStart >= 0)
        {
            var seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (var pair in target[(queryStart + 1)..].Split('&', StringSplitOptions.RemoveEmptyEntries))
            {
                var separator = pair.IndexOf('=');
                var key = Decode(separator < 0 ? pair : pair[..separator]);
                var value = separator < 0 ? string.Empty : Decode(pair[(separator + 1)..]);
                if (key is not ("code" or "state" or "error"))
                    continue;
                if (!seen.Add(key))
                    throw new InvalidDataException($"The callback repeats the '{key}' parameter.");
                switch (key)
                {
                    case "code": code = value; break;
                    case "state": state = value; break;
                    default: error = value; break;
                }
            }
        }

        return new Auth0LoopbackCallback(parts[0], path, code, state, error);
    }

    private static async Task<string> ReadHeadAsync(Stream stream, CancellationToken cancellationToken)
    {
        // Bytes are read until the blank line that ends the head, never past the size bounds.
        var limit = MaxRequestLineLength + 2 + MaxHeaderBytes + 2;
        var buffer = new byte[1024];
        var received = new List<byte>(1024);
        while (true)
        {
            var read = await stream.ReadAsync(buffer, cancellationToken).ConfigureAwait(false);
            if (read == 0)
                throw new InvalidDataException("The callback request ended before its headers.");
            received.AddRange(buffer.AsSpan(0, read));

            var text = Encoding.Latin1.GetString(received.ToArray());
            var firstLineEnd = text.IndexOf("\r\n", StringComparison.Ordinal);
            if ((firstLineEnd < 0 ? text.Length : firstLineEnd) > MaxRequestLineLength)
                throw new InvalidDataException("The callback request line is too long.");
            var end = text.IndexOf("\r\n\r\n", StringComparison.Ordinal);
            if (end >= 0)
            {
                if (end - firstLineEnd > MaxHeaderBytes)
                    throw new InvalidDataException("The callback request headers are too large.");
                return text[..(end + 4)];
            }
            if (received.Count > limit || (firstLineEnd >= 0 && text.Length - firstLineEnd > MaxHeaderBytes))
                throw new InvalidDataException("The callback request headers are too large.");
        }
    }

    private static string Decode(string value) => Uri.UnescapeDataString(value.Replace('+', ' '));

    private static async Task TryRespondAsync(Stream stream, int status, string reason, string message)
    {
        var body = "<!doctype html><html><head><meta charset=\"utf-8\"><title>InRef sign-in</title></head><body><p>"
            + System.Net.WebUtility.HtmlEncode(message) + "</p></body></html>";
        var bodyBytes = Encoding.UTF8.GetBytes(body);
        var headBytes = Encoding.ASCII.GetBytes(
            $"HTTP/1.1 {status} {reason}\r\nContent-Type: text/html; charset=utf-8\r\nContent-Length: {bodyBytes.Length}\r\n" +
            "Cache-Control: no-store\r\nConnection: close\r\n\r\n");
        try
        {
            await stream.WriteAsync(headBytes).ConfigureAwait(false);
            await stream.WriteAsync(bodyBytes).ConfigureAwait(false);
            await stream.FlushAsync().ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is IOException or SocketException or ObjectDisposedException)
        {
            // The browser may already have gone; the page is a courtesy.
        }
    }
}
