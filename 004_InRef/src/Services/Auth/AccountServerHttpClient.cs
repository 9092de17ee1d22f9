/*
 * Sends JSON requests to one account server origin and turns each outcome into an
 * AccountServerApiResult. Send resolves the path against Origin and adds an Accept header, an
 * optional bearer token and an optional JSON body. It sends the request synchronously and reads
 * the whole reply as bytes. A refused reply goes to Failed, which looks for the server's error
 * envelope. A successful reply is either deserialized into T or, when empty, accepted only for
 * AccountServerEmptyResponse. The seat classes are shapes for deserializing a seat list reply.
 */
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;

namespace InRef.Services.Auth;

/// <summary>
/// JSON over HTTP to the configured InRef account server. Every call returns a result instead of
/// throwing: network, timeout and parse failures come back with no status code, server refusals
/// with the status and the server's { "error": { "code", "message" } }.
/// </summary>
internal sealed class AccountServerHttpClient
{
    /// <summary>
    /// Web defaults use camelCase names and case-insensitive matching, so a reply property "seats"
    /// fills Seats and request bodies go out with camelCase names.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    private readonly HttpClient _http;

    public AccountServerHttpClient(AccountServerClientConfiguration configuration, HttpMessageHandler? handler = null)
    {
        ArgumentNullException.ThrowIfNull(configuration);
        Origin = configuration.ApiOrigin;
        // A supplied handler replaces the default message pipeline.
        _http = handler is null ? new HttpClient() : new HttpClient(handler);
        // A request still running after 15 seconds is cancelled, and HttpClient reports that as
        // the TaskCanceledException that Send maps to the "did not answer in time" result.
        _http.Timeout = TimeSpan.FromSeconds(15);
    }

    public Uri Origin { get; }

    public AccountServerApiResult<T> Send<T>(
        HttpMethod method,
        string path,
        object? body = null,
        string? bearerToken = null)
    {
        try
        {
            using var request = new HttpRequestMessage(method, new Uri(Origin, path));
            request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            // A null or empty token leaves the request with no Authorization header.
            if (!string.IsNullOrEmpty(bearerToken))
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearerToken);
            if (body is not null)
            {
                request.Content = new StringContent(
                    JsonSerializer.Serialize(body, JsonOptions),
                    Encoding.UTF8,
                    "application/json");
            }

            // The call blocks the calling thread until the reply has arrived.
            using var response = _http.Send(request);
            // The body is read before the status check so that Failed can parse the error envelope
            // from it.
            var payload = response.Content.ReadAsByteArrayAsync().GetAwaiter().GetResult();
            if (!response.IsSuccessStatusCode)
                return Failed<T>(response.StatusCode, payload);

            // An empty reply is a success only where no body is expected.
            if (payload.Length == 0)
            {
                // The cast through object is needed because T is generic. The cast only runs when
                // T is exactly AccountServerEmptyResponse; any other T with an empty body gets an
                // unsuccessful result that keeps the status.
                return typeof(T) == typeof(AccountServerEmptyResponse)
                    ? new AccountServerApiResult<T> { Success = true, Value = (T)(object)new AccountServerEmptyResponse(), StatusCode = response.StatusCode }
                    : new AccountServerApiResult<T> { ErrorMessage = "The account server returned an empty response.", StatusCode = response.StatusCode };
            }

            // A literal JSON null body gives Success true with a null Value.
            return new AccountServerApiResult<T>
            {
                Success = true,
                Value = JsonSerializer.Deserialize<T>(payload, JsonOptions),
                StatusCode = response.StatusCode
            };
        }
        catch (HttpRequestException)
        {
            return new AccountServerApiResult<T> { ErrorMessage = "The account server could not be reached." };
        }
        catch (TaskCanceledException)
        {
            return new AccountServerApiResult<T> { ErrorMessage = "The account server did not answer in time." };
        }
        catch (JsonException)
        {
            // The reply did arrive here, but its status is not copied, so StatusCode stays null
            // for an unreadable success body.
            return new AccountServerApiResult<T> { ErrorMessage = "The account server returned an unreadable response." };
        }
    }

    /// <summary>
    /// Failed starts from a message with the numeric status, for example 403 gives "(403)". A
    /// well-formed envelope replaces the code, and replaces the message only when the message is
    /// not blank.
    /// </summary>
    private static AccountServerApiResult<T> Failed<T>(HttpStatusCode status, byte[] payload)
    {
        var result = new AccountServerApiResult<T>
        {
            StatusCode = status,
            ErrorMessage = $"The account server refused the request ({(int)status})."
        };
        try
        {
            // An empty or non-JSON payload makes Parse throw JsonException, which leaves the
            // status message in place.
            using var document = JsonDocument.Parse(payload);
            if (document.RootElement.ValueKind == JsonValueKind.Object &&
                document.RootElement.TryGetProperty("error", out var error) &&
                error.ValueKind == JsonValueKind.Object)
            {
                if (error.TryGetProperty("code", out var code) && code.ValueKind == JsonValueKind.String)
                    result.ErrorCode = code.GetString() ?? string.Empty;
                if (error.TryGetProperty("message", out var message) &&
                    message.ValueKind == JsonValueKind.String &&
                    !string.IsNullOrWhiteSpace(message.GetString()))
                    result.ErrorMessage = message.GetString()!;
            }
        }
        catch (JsonException)
        {
            // A refusal without a JSON error body keeps the status message.
        }
        return result;
    }
}

/// <summary>
/// The result defaults to Success false, with empty rather than null ErrorMessage and ErrorCode.
/// </summary>
internal sealed class AccountServerApiResult<T>
{
    public bool Success { get; set; }
    public T? Value { get; set; }
    public string ErrorMessage { get; set; } = string.Empty;
    public string ErrorCode { get; set; } = string.Empty;
    /// <summary>
    /// Null when no HTTP answer arrived.
    /// </summary>
    public HttpStatusCode? StatusCode { get; set; }
}

/// <summary>
/// The reply type for calls whose body is not read, such as logout and seat release.
/// </summary>
internal sealed class AccountServerEmptyResponse
{
}

internal sealed class AccountServerSeat
{
    public string UserId { get; set; } = string.Empty;
    public string Email { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    public DateTimeOffset? AssignedAt { get; set; }
}

/// <summary>
/// Seats starts as an empty list, so a reply without the property still gives a usable list.
/// </summary>
internal sealed class AccountServerSeatListResponse
{
    public List<AccountServerSeat> Seats { get; set; } = new();
}
