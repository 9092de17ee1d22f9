/*
 * Runs a small HTTP/1.x server on the loopback interface that lets a chrome-extension page list
 * boards and upload images through two delegates supplied by the caller. Start binds the listener
 * and launches an accept loop. Before each accept, the loop takes a slot from a semaphore, so no
 * more than the configured number of connections are handled at once. Each connection serves one
 * request and is then closed. A request's header is read up to its blank line and checked for
 * Host, Origin, preflight and the shared token, in that order, before it is routed. Dispose
 * cancels the shared stop token and waits briefly for handlers before releasing the semaphore and
 * token source.
 */
using System.Buffers;
using System.Collections.Concurrent;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Channels;

namespace InRef.Services.Bridges;

sealed class BrowserBridgeServer : IDisposable
{
    public const int DefaultPort = 32182;
    /// <summary>
    /// 50 MiB (52,428,800 bytes). ReadRequestAsync applies this bound to the Content-Length of
    /// every request, not only image uploads, and turns an excess into a 413 reply.
    /// </summary>
    public const int MaximumImageBytes = 50 * 1024 * 1024;
    public const int MaximumHeaderBytes = 32 * 1024;
    public const int MaximumConcurrentClients = 4;
    public const int DefaultRequestTimeoutMilliseconds = 15_000;
    /// <summary>
    /// Bounds two things: the length of any header name (IsValidHeaderName) and the length of the
    /// token header's value (ValidateHeaderBounds).
    /// </summary>
    internal const int MaximumTokenHeaderChars = 128;
    private const int MaximumBoardIdHeaderChars = 256;
    private const int MaximumFileNameHeaderChars = 1_024;
    private const int MaximumSourceUrlHeaderChars = 8_192;
    private const int MaximumContentTypeHeaderChars = 256;

    private readonly Func<IReadOnlyList<BrowserBridgeBoard>> _getBoards;
    private readonly Func<BrowserBridgeImport, Task<BrowserBridgeImportResult>> _importImage;
    private readonly string _token;
    private readonly int _port;
    private readonly int _maximumConcurrentClients;
    private readonly TimeSpan _requestTimeout;
    /// <summary>
    /// Sized to the client limit. The accept loop takes a slot before each accept, and the handler
    /// releases it when done, so the slot count caps concurrent connections.
    /// </summary>
    private readonly SemaphoreSlim _clientSlots;
    private readonly CancellationTokenSource _stop = new();
    /// <summary>
    /// Guards _clientTasks, which is touched by the accept loop, by task continuations on pool
    /// threads and by Dispose.
    /// </summary>
    private readonly object _clientTasksLock = new();
    /// <summary>
    /// Client handler tasks that are still running, kept so Dispose can wait for them. Each task
    /// removes itself when it completes.
    /// </summary>
    private readonly HashSet<Task> _clientTasks = [];
    private TcpListener? _listener;
    private Task? _acceptLoop;
    private int _activeClientCount;
    private int _peakActiveClientCount;
    /// <summary>
    /// Set to 1 once, by Interlocked.Exchange in Dispose. _resourcesDisposed is a separate flag so
    /// that the semaphore and token source are disposed exactly once, whether that happens inline
    /// or in a continuation.
    /// </summary>
    private int _disposed;
    private int _resourcesDisposed;

    public BrowserBridgeServer(
        string token,
        Func<IReadOnlyList<BrowserBridgeBoard>> getBoards,
        Func<BrowserBridgeImport, Task<BrowserBridgeImportResult>> importImage,
        int port = DefaultPort,
        int clientLimit = MaximumConcurrentClients,
        TimeSpan? requestTimeout = null)
    {
        // Port 0 is accepted; the OS then picks a free port, which LocalEndpoint and Endpoint
        // report after Start. The client limit must be 1 to 64 and the timeout 100 ms to 2
        // minutes.
        if (!BrowserBridgeCredentialTokenStore.IsValidToken(token)) throw new ArgumentException("A valid Browser Bridge token is required.", nameof(token));
        if (port is < 0 or > 65_535) throw new ArgumentOutOfRangeException(nameof(port));
        if (clientLimit is < 1 or > 64) throw new ArgumentOutOfRangeException(nameof(clientLimit));
        var timeout = requestTimeout ?? TimeSpan.FromMilliseconds(DefaultRequestTimeoutMilliseconds);
        if (timeout < TimeSpan.FromMilliseconds(100) || timeout > TimeSpan.FromMinutes(2)) throw new ArgumentOutOfRangeException(nameof(requestTimeout));

        _token = token;
        _getBoards = getBoards ?? throw new ArgumentNullException(nameof(getBoards));
        _importImage = importImage ?? throw new ArgumentNullException(nameof(importImage));
        _port = port;
        _maximumConcurrentClients = clientLimit;
        _requestTimeout = timeout;
        _clientSlots = new SemaphoreSlim(clientLimit, clientLimit);
    }

    public bool IsRunning => _listener is not null;
    public string Endpoint => $"http://127.0.0.1:{LocalEndpoint?.Port ?? _port}";
    internal IPEndPoint? LocalEndpoint => _listener?.LocalEndpoint as IPEndPoint;
    internal int ActiveClientCount => Volatile.Read(ref _activeClientCount);
    internal int PeakActiveClientCount => Volatile.Read(ref _peakActiveClientCount);
    internal int ClientLimit => _maximumConcurrentClients;
    internal TimeSpan RequestTimeout => _requestTimeout;

    public void Start()
    {
        ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposed) != 0, this);
        // A second Start on a running server does nothing.
        if (_listener is not null) return;
        var listener = new TcpListener(IPAddress.Loopback, _port);
        // The backlog is twice the client limit, but never below 8: a limit of 4 gives 8 and a
        // limit of 10 gives 20. Connections beyond the free slots wait here until the accept loop
        // takes them.
        listener.Start(Math.Max(8, _maximumConcurrentClients * 2));
        _listener = listener;
        _acceptLoop = AcceptLoopAsync(listener, _stop.Token);
    }

    private async Task AcceptLoopAsync(TcpListener listener, CancellationToken stop)
    {
        while (!stop.IsCancellationRequested)
        {
            TcpClient? client = null;
            var slotEntered = false;
            try
            {
                // The loop waits for a free slot before accepting, so a connection is accepted
                // only when a handler can run for it at once.
                await _clientSlots.WaitAsync(stop).ConfigureAwait(false);
                slotEntered = true;
                client = await listener.AcceptTcpClientAsync(stop).ConfigureAwait(false);
                var clientTask = HandleClientAndReleaseSlotAsync(client, stop);
                // The task is added before its continuation is registered. A task that has already
                // finished is therefore still removed by that continuation.
                lock (_clientTasksLock) _clientTasks.Add(clientTask);
                _ = clientTask.ContinueWith(completed =>
                {
                    lock (_clientTasksLock) _clientTasks.Remove(completed);
                }, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
                // Ownership of the client and the slot has passed to the handler task, which
                // disposes the client and releases the slot. Clearing the locals keeps the catch
                // blocks below from doing either a second time.
                client = null;
                slotEntered = false;
            }
            catch (OperationCanceledException) when (stop.IsCancellationRequested)
            {
                client?.Dispose();
                if (slotEntered) _clientSlots.Release();
                break;
            }
            catch
            {
                client?.Dispose();
                if (slotEntered) _clientSlots.Release();
                // After an accept or setup error other than shutdown, the loop pauses 100 ms and
                // then retries, rather than spinning.
                if (!stop.IsCancellationRequested) await Task.Delay(100, stop).ConfigureAwait(false);
            }
        }
    }

    private async Task HandleClientAndReleaseSlotAsync(TcpClient client, CancellationToken stop)
    {
        // This token fires on server shutdown or when the request timeout elapses, whichever comes
        // first. The timeout is 15 s by default and covers the whole request, including body
        // upload and import.
        using var requestTimeout = CancellationTokenSource.CreateLinkedTokenSource(stop);
        requestTimeout.CancelAfter(_requestTimeout);
        var activeClients = Interlocked.Increment(ref _activeClientCount);
        // The active count rises before handling and falls in finally. PeakActiveClientCount keeps
        // the highest value seen.
        UpdatePeakActiveClients(activeClients);
        try
        {
            await HandleClientAsync(client, requestTimeout.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            client.Dispose();
        }
        finally
        {
            Interlocked.Decrement(ref _activeClientCount);
            // Runs whatever the outcome, including faults from writing an error reply, so a slot
            // is never lost.
            _clientSlots.Release();
        }
    }

    private async Task HandleClientAsync(TcpClient client, CancellationToken stop)
    {
        using (client)
        {
            // The socket timeouts reuse the request timeout, clamped into int milliseconds
            // (minimum 1), as the TcpClient properties require.
            var timeout = (int)Math.Clamp(_requestTimeout.TotalMilliseconds, 1, int.MaxValue);
            client.ReceiveTimeout = timeout;
            client.SendTimeout = timeout;
            using var stream = client.GetStream();
            string? corsOrigin = null;
            Exception? error = null;
            var failureStep = 0;
            try
            {
                var request = await ReadRequestAsync(stream, stop).ConfigureAwait(false);
                // The Host check runs before CORS handling, so this rejection carries no CORS
                // headers.
                if (!IsAllowedHost(request.Headers, LocalEndpoint?.Port ?? _port))
                {
                    await WriteJsonAsync(stream, 400, new { error = "Browser bridge host was not accepted." }, stop).ConfigureAwait(false);
                    return;
                }
                corsOrigin = GetAllowedCorsOrigin(request.Headers);
                // A request with no Origin header continues without CORS headers. One whose Origin
                // is present but not an accepted extension origin is refused here.
                if (request.Headers.ContainsKey("origin") && corsOrigin is null)
                {
                    await WriteJsonAsync(stream, 403, new { error = "Browser bridge origin was not accepted." }, stop).ConfigureAwait(false);
                    return;
                }
                // Preflight is answered before the token check, because browsers send OPTIONS
                // without custom headers. It succeeds only for an accepted origin.
                if (request.Method == "OPTIONS")
                {
                    if (corsOrigin is null || !IsAllowedPreflight(request))
                    {
                        await WriteJsonAsync(stream, 403, new { error = "Browser bridge preflight was not accepted." }, stop).ConfigureAwait(false);
                        return;
                    }
                    await WriteJsonAsync(stream, 204, null, stop, corsOrigin).ConfigureAwait(false);
                    return;
                }
                // The token is compared in constant time across both strings' full lengths. A
                // missing header counts as a mismatch.
                if (!request.Headers.TryGetValue("x-inref-bridge-token", out var supplied) || !FixedTimeEquals(_token, supplied))
                {
                    await WriteJsonAsync(stream, 401, new { error = "Bridge token was not accepted." }, stop, corsOrigin).ConfigureAwait(false);
                    return;
                }

                if (request.Method == "GET" && request.Path == "/v1/boards")
                {
                    // The boards listing must not carry a body; any positive Content-Length is
                    // refused.
                    if (request.ContentLength != 0)
                    {
                        await WriteJsonAsync(stream, 400, new { error = "Invalid request." }, stop, corsOrigin).ConfigureAwait(false);
                        return;
                    }
                    var boards = _getBoards();
                    await WriteJsonAsync(stream, 200, new { boards }, stop, corsOrigin).ConfigureAwait(false);
                    return;
                }
                if (request.Method == "POST" && request.Path == "/v1/images")
                {
                    var boardId = request.Headers.TryGetValue("x-inref-board-id", out var header) ? header : string.Empty;
                    var fileName = request.Headers.TryGetValue("x-inref-file-name", out var name) ? name : "BrowserImage";
                    var sourceUrl = request.Headers.TryGetValue("x-inref-source-url", out var source) ? source : string.Empty;
                    var contentType = request.Headers.TryGetValue("content-type", out var type) ? type : "application/octet-stream";
                    // Only the file name and source URL are percent-decoded and checked. The board
                    // id and content type are passed on raw, already length-bounded by
                    // ValidateHeaderBounds.
                    if (!TryDecodeHeader(fileName, MaximumFileNameHeaderChars, out var decodedFileName) ||
                        !TryDecodeHeader(sourceUrl, MaximumSourceUrlHeaderChars, out var decodedSourceUrl))
                    {
                        await WriteJsonAsync(stream, 400, new { error = "Browser bridge metadata was not accepted." }, stop, corsOrigin).ConfigureAwait(false);
                        return;
                    }
                    // The interim 100 response is sent only after the metadata passes, so a client
                    // that waits for it does not upload a body that would be refused.
                    if (request.ExpectsContinue)
                    {
                        await stream.WriteAsync(Encoding.ASCII.GetBytes("HTTP/1.1 100 Continue\r\n\r\n"), stop).ConfigureAwait(false);
                    }
                    var body = await ReadBodyAsync(stream, request.ContentLength, stop).ConfigureAwait(false);
                    var result = await _importImage(new BrowserBridgeImport(boardId ?? string.Empty, decodedFileName, contentType ?? "application/octet-stream", decodedSourceUrl, body)).ConfigureAwait(false);
                    // A successful import becomes 201 with a message field; a failed one becomes
                    // 422 with an error field.
                    var payload = result.Succeeded ? new { message = result.Message } : (object)new { error = result.Message };
                    await WriteJsonAsync(
                        stream,
                        result.Succeeded ? 201 : 422,
                        payload
                    , stop, corsOrigin).ConfigureAwait(false);
                    return;
                }
                await WriteJsonAsync(stream, 404, new { error = "Unknown bridge endpoint." }, stop, corsOrigin).ConfigureAwait(false);
            }
            catch (HeaderTooLargeException ex)
            {
                error = ex;
                failureStep = 1;
            }
            catch (RequestTooLargeException ex)
            {
                error = ex;
                failureStep = 2;
            }
            catch (InvalidRequestException ex)
            {
                error = ex;
                failureStep = 3;
            }
            catch (OperationCanceledException)
            {
                // Cancellation, whether from the timeout or from shutdown, is left to
                // HandleClientAndReleaseSlotAsync, so no reply is attempted on a timed-out stream.
                throw;
            }
            catch (Exception ex)
            {
                error = ex;
                failureStep = 4;
            }
            // Error replies are written here, outside the catch blocks, after the exception is
            // recorded. Steps 1 to 3 map to 431, 413 and 400 without CORS headers, and step 4 is
            // logged and answered with 500.
            switch (failureStep)
            {
                case 1:
                    await WriteJsonAsync(stream, 431, new { error = "Request headers are too large." }, stop).ConfigureAwait(false);
                    break;
                case 2:
                    await WriteJsonAsync(stream, 413, new { error = "Images are limited to 50 MB." }, stop).ConfigureAwait(false);
                    break;
                case 3:
                    await WriteJsonAsync(stream, 400, new { error = "Invalid request." }, stop).ConfigureAwait(false);
                    break;
                case 4:
                    var unexpected = error!;
                    AppLog.Error("BrowserBridge", "A browser bridge request failed.", unexpected);
                    await WriteJsonAsync(stream, 500, new { error = "InRef could not process the browser bridge request." }, stop, corsOrigin).ConfigureAwait(false);
                    break;
            }
        }
    }

    private static async Task<HttpRequest> ReadRequestAsync(NetworkStream stream, CancellationToken stop)
    {
        using var headerBuffer = new MemoryStream();
        var rented = ArrayPool<byte>.Shared.Rent(1_024);
        try
        {
            var matched = 0;
            var headerComplete = false;
            while (headerBuffer.Length < MaximumHeaderBytes)
            {
                // The header is read one byte at a time so that nothing past the blank line is
                // consumed. ReadBodyAsync then reads the body from the same stream.
                if (await stream.ReadAsync(rented.AsMemory(0, 1), stop).ConfigureAwait(false) == 0) throw new InvalidRequestException();
                var value = rented[0];
                // Only non-NUL 7-bit ASCII is accepted in the header block.
                if (value is 0 or > 127) throw new InvalidRequestException();
                headerBuffer.WriteByte(value);
                // A state machine counts progress through "\r\n\r\n". The bytes \r \n \r \n move
                // it 1, 2, 3, 4, which ends the header. "\r\r\n" goes 1, 1, 2, so a stray \r
                // restarts the match without losing progress.
                matched = matched switch
                {
                    0 => value == '\r' ? 1 : 0,
                    1 => value == '\n' ? 2 : value == '\r' ? 1 : 0,
                    2 => value == '\r' ? 3 : 0,
                    3 => value == '\n' ? 4 : value == '\r' ? 1 : 0,
                    _ => 0
                };
                if (matched == 4)
                {
                    headerComplete = true;
                    break;
                }
            }
            // If 32 KiB are buffered without the terminator, the result is HeaderTooLargeException
            // and a 431 reply.
            if (!headerComplete) throw new HeaderTooLargeException();
            var lines = Encoding.ASCII.GetString(headerBuffer.ToArray()).Split(["\r\n"], StringSplitOptions.None);
            var requestLine = lines.FirstOrDefault()?.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // The request line must have exactly three space-separated parts. The target must be 1
            // to 2,048 characters and start with '/', and the version must be HTTP/1.1 or
            // HTTP/1.0.
            if (requestLine is not { Length: 3 } || requestLine[1].Length is < 1 or > 2_048 || !requestLine[1].StartsWith('/') || requestLine[2] is not ("HTTP/1.1" or "HTTP/1.0"))
                throw new InvalidRequestException();

            var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var line in lines.Skip(1))
            {
                // The trailing "\r\n\r\n" leaves empty entries at the end of the split, and they
                // are skipped.
                if (line.Length == 0) continue;
                // A leading space or tab marks a folded continuation line, and such lines are
                // refused.
                if (char.IsWhiteSpace(line[0])) throw new InvalidRequestException();
                var separator = line.IndexOf(':');
                if (separator <= 0) throw new InvalidRequestException();
                var name = line[..separator].Trim().ToLowerInvariant();
                var value = line[(separator + 1)..].Trim();
                // Names are lower-cased before insertion, so "Host" and "host" count as the same
                // header. TryAdd refuses any repeated header.
                if (!IsValidHeaderName(name) || value.Any(character => char.IsControl(character) && character != '\t') || !headers.TryAdd(name, value))
                    throw new InvalidRequestException();
            }
            ValidateHeaderBounds(headers);
            // Only Content-Length bodies are supported; chunked transfer is refused outright.
            if (headers.ContainsKey("transfer-encoding")) throw new InvalidRequestException();
            var length = 0;
            // NumberStyles.None allows digits only, so "+5", " 5" and values beyond int.MaxValue
            // fail and give 400. A missing header leaves the length at 0.
            if (headers.TryGetValue("content-length", out var rawLength) && !int.TryParse(rawLength, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out length))
                throw new InvalidRequestException();
            if (length is < 0 or > MaximumImageBytes) throw new RequestTooLargeException();
            var expectsContinue = false;
            if (headers.TryGetValue("expect", out var expect))
            {
                // Expect is honored only as "100-continue" on a request that declares a positive
                // body length.
                if (length <= 0 || !expect.Equals("100-continue", StringComparison.OrdinalIgnoreCase)) throw new InvalidRequestException();
                expectsContinue = true;
            }
            // The query string is dropped before routing, so "/v1/boards?x=1" routes as
            // "/v1/boards".
            var path = requestLine[1].Split('?', 2)[0];
            return new HttpRequest(requestLine[0].ToUpperInvariant(), path, headers, length, expectsContinue);
        }
        finally { ArrayPool<byte>.Shared.Return(rented); }
    }

    private static async Task<byte[]> ReadBodyAsync(NetworkStream stream, int contentLength, CancellationToken stop)
    {
        // The whole declared length, up to 50 MiB, is allocated up front. The loop then fills it,
        // because one read may return fewer bytes.
        var body = new byte[contentLength];
        var offset = 0;
        while (offset < body.Length)
        {
            var read = await stream.ReadAsync(body.AsMemory(offset, body.Length - offset), stop).ConfigureAwait(false);
            // The connection closed before the declared length arrived, which is answered with
            // 400.
            if (read == 0) throw new InvalidRequestException();
            offset += read;
        }
        return body;
    }

    private static async Task WriteJsonAsync(NetworkStream stream, int status, object? payload, CancellationToken stop, string? corsOrigin = null)
    {
        // A null payload gives an empty body with Content-Length 0, as used for the 204 preflight
        // reply.
        var body = payload is null ? [] : JsonSerializer.SerializeToUtf8Bytes(payload, new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.CamelCase });
        var reason = status switch
        {
            200 => "OK",
            201 => "Created",
            204 => "No Content",
            400 => "Bad Request",
            401 => "Unauthorized",
            403 => "Forbidden",
            404 => "Not Found",
            413 => "Payload Too Large",
            422 => "Unprocessable Content",
            431 => "Request Header Fields Too Large",
            _ => "Internal Server Error"
        };
        // The allowed headers listed here match the set that IsAllowedPreflight accepts.
        var corsHeaders = corsOrigin is null ? string.Empty : $"Access-Control-Allow-Origin: {corsOrigin}\r\nVary: Origin\r\nAccess-Control-Allow-Headers: Content-Type, X-InRef-Bridge-Token, X-InRef-Board-Id, X-InRef-File-Name, X-InRef-Source-Url\r\nAccess-Control-Allow-Methods: GET, POST, OPTIONS\r\n";
        // Every response closes the connection, since each connection serves one request.
        var head = Encoding.ASCII.GetBytes($"HTTP/1.1 {status} {reason}\r\nContent-Type: application/json; charset=utf-8\r\nContent-Length: {body.Length}\r\n{corsHeaders}X-Content-Type-Options: nosniff\r\nCache-Control: no-store\r\nConnection: close\r\n\r\n");
        await stream.WriteAsync(head, stop).ConfigureAwait(false);
        if (body.Length > 0) await stream.WriteAsync(body, stop).ConfigureAwait(false);
    }

    private static bool FixedTimeEquals(string expected, string? supplied)
    {
        var left = Encoding.UTF8.GetBytes(expected ?? string.Empty);
        var right = Encoding.UTF8.GetBytes(supplied ?? string.Empty);
        try
        {
            // XOR of the lengths makes any length difference nonzero. For example, "ab" against
            // "ab\0" pads to equal bytes, yet 2 ^ 3 = 1, so the result is false.
            var difference = left.Length ^ right.Length;
            var maximum = Math.Max(left.Length, right.Length);
            // The loop always runs to the longer length and never stops early, so its timing does
            // not show where the first differing byte is.
            for (var index = 0; index < maximum; index++)
            {
                var leftByte = index < left.Length ? left[index] : (byte)0;
                var rightByte = index < right.Length ? right[index] : (byte)0;
                difference |= leftByte ^ rightByte;
            }
            return difference == 0;
        }
        finally
        {
            // The byte copies of both tokens are zeroed after use.
            CryptographicOperations.ZeroMemory(left);
            CryptographicOperations.ZeroMemory(right);
        }
    }

    internal static string? GetAllowedCorsOrigin(IReadOnlyDictionary<string, string> headers)
    {
        if (!headers.TryGetValue("origin", out var origin)) return null;
        // Accepts only a chrome-extension URI whose host is a 32-letter id, with no port, query or
        // fragment, and at most a root path. The returned value is rebuilt from the host, so a
        // trailing "/" in the header is not echoed.
        if (!Uri.TryCreate(origin, UriKind.Absolute, out var uri) || !uri.Scheme.Equals("chrome-extension", StringComparison.OrdinalIgnoreCase) ||
            !IsValidChromeExtensionId(uri.Host) || uri.Port != -1 || !string.IsNullOrEmpty(uri.Query) || !string.IsNullOrEmpty(uri.Fragment) ||
            (uri.AbsolutePath != "/" && !string.IsNullOrEmpty(uri.AbsolutePath))) return null;
        return $"chrome-extension://{uri.Host}";
    }

    public void Dispose()
    {
        // Only the first Dispose call proceeds.
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
        _stop.Cancel();
        try { _listener?.Stop(); } catch { }
        _listener = null;
        // The accept loop gets 250 ms to observe cancellation. The combined wait below then gives
        // in-flight handlers up to 750 ms more.
        try { _acceptLoop?.Wait(TimeSpan.FromMilliseconds(250)); } catch { }
        Task[] clientTasks;
        // A snapshot is taken under the lock because continuations remove tasks concurrently.
        lock (_clientTasksLock) clientTasks = [.. _clientTasks];
        var waitTask = Task.WhenAll(_acceptLoop is null ? clientTasks : [.. clientTasks, _acceptLoop]);
        try { waitTask.Wait(TimeSpan.FromMilliseconds(750)); } catch { }
        // IsCompleted is also true when tasks faulted, since waitTask.Wait's exception is
        // swallowed above.
        if (waitTask.IsCompleted)
        {
            DisposeResources();
            return;
        }
        // If handlers are still running, disposal of the semaphore and token source is deferred
        // until they finish. This is because a handler's finally still calls _clientSlots.Release,
        // which throws on a disposed SemaphoreSlim.
        _ = waitTask.ContinueWith(
            static (_, state) => ((BrowserBridgeServer)state!).DisposeResources(),
            this,
            CancellationToken.None,
            TaskContinuationOptions.ExecuteSynchronously,
            TaskScheduler.Default);
    }

    private static bool IsAllowedHost(IReadOnlyDictionary<string, string> headers, int expectedPort) =>
        headers.TryGetValue("host", out var host) && string.Equals(host, $"127.0.0.1:{expectedPort}", StringComparison.Ordinal);

    private static bool IsAllowedPreflight(HttpRequest request)
    {
        if (request.ContentLength != 0 || !request.Headers.TryGetValue("access-control-request-method", out var requestedMethod)) return false;
        // Each path allows one method: /v1/boards takes GET and /v1/images takes POST.
        var expectedMethod = request.Path switch { "/v1/boards" => "GET", "/v1/images" => "POST", _ => string.Empty };
        if (!requestedMethod.Equals(expectedMethod, StringComparison.OrdinalIgnoreCase)) return false;
        if (!request.Headers.TryGetValue("access-control-request-headers", out var requested)) return false;
        var allowed = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "content-type", "x-inref-bridge-token", "x-inref-board-id", "x-inref-file-name", "x-inref-source-url" };
        var headers = requested.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        // The requested header list must be non-empty, contain only listed names and include the
        // token header. "content-type, x-inref-bridge-token" passes; "x-inref-board-id" alone
        // fails.
        return headers.Length > 0 && headers.All(allowed.Contains) && headers.Any(header => header.Equals("x-inref-bridge-token", StringComparison.OrdinalIgnoreCase));
    }

    private static bool TryDecodeHeader(string encoded, int maximumChars, out string decoded)
    {
        decoded = string.Empty;
        try
        {
            // Percent-decoding, for example "My%20Photo.png" to "My Photo.png". The length limit
            // and the control-character check apply to the decoded text, so "%0A" is refused as a
            // newline.
            decoded = Uri.UnescapeDataString(encoded);
            return decoded.Length <= maximumChars && !decoded.Any(char.IsControl);
        }
        catch (UriFormatException) { return false; }
    }

    private static bool IsValidHeaderName(string name) =>
        name.Length is > 0 and <= MaximumTokenHeaderChars && name.All(character => char.IsAsciiLetterOrDigit(character) || character == '-');

    private static void ValidateHeaderBounds(IReadOnlyDictionary<string, string> headers)
    {
        // These limits apply to the raw header values before any percent-decoding. The file name
        // and source URL are checked again after decoding.
        if (
            HeaderIsTooLong(headers, "x-inref-bridge-token", MaximumTokenHeaderChars) ||
            HeaderIsTooLong(headers, "x-inref-board-id", MaximumBoardIdHeaderChars) ||
            HeaderIsTooLong(headers, "x-inref-file-name", MaximumFileNameHeaderChars) ||
            HeaderIsTooLong(headers, "x-inref-source-url", MaximumSourceUrlHeaderChars) ||
            HeaderIsTooLong(headers, "content-type", MaximumContentTypeHeaderChars))
            throw new InvalidRequestException();
    }

    private static bool HeaderIsTooLong(IReadOnlyDictionary<string, string> headers, string name, int maximumChars) =>
        headers.TryGetValue(name, out var value) && value.Length > maximumChars;

    private static bool IsValidChromeExtensionId(string value) =>
        value.Length == 32 && value.All(character => character is >= 'a' and <= 'p');

    private void UpdatePeakActiveClients(int activeClients)
    {
        int peakActiveClients;
        do
        {
            peakActiveClients = Volatile.Read(ref _peakActiveClientCount);
            // The method returns without writing when the new count is no higher than the recorded
            // peak.
            if (activeClients <= peakActiveClients) return;
        }
        while (Interlocked.CompareExchange(ref _peakActiveClientCount, activeClients, peakActiveClients) != peakActiveClients);
    }

    private void DisposeResources()
    {
        if (Interlocked.Exchange(ref _resourcesDisposed, 1) != 0) return;
        _clientSlots.Dispose();
        _stop.Dispose();
    }

    /// <summary>
    /// Parsed request data. Method is upper-cased, Path has no query, and Headers is keyed by
    /// lower-case name.
    /// </summary>
    private sealed record HttpRequest(string Method, string Path, Dictionary<string, string> Headers, int ContentLength, bool ExpectsContinue);
    /// <summary>
    /// The three marker exceptions below carry no data; HandleClientAsync maps them to 431, 413 and
    /// 400 respectively.
    /// </summary>
    private sealed class HeaderTooLargeException : Exception;
    private sealed class RequestTooLargeException : Exception;
    private sealed class InvalidRequestException : Exception;
}
