/*
 * Builds a multipart form holding the JPEG reference, the prompt, size and quality, posts it with
 * a bearer key to OpenAI's image edit endpoint, and turns the JSON reply into PNG bytes. Each
 * failure path it catches (unreachable host, unparseable body, non-success status, missing image,
 * bad base64) surfaces as OpenAiImageEditException with the HTTP status and, when the API supplies
 * one, its error code. One static HttpClient serves every call.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;

namespace InRef.Services;

/// <summary>
/// Sends one reference image and a prompt to OpenAI's image edit endpoint and returns the edited
/// PNG. The result and failure types stand in OpenAiImageEditor.cs.
/// </summary>
internal sealed class OpenAiImageEditor
{
    internal const string Model = "gpt-image-2";
    private static readonly Uri EditEndpoint = new("https://api.openai.com/v1/images/edits");
    /// <summary>
    /// Shared across all edits so connections are reused; a request running past five minutes is
    /// cancelled by HttpClient itself, which raises TaskCanceledException rather than the wrapped
    /// exception below.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(5) };

    public async Task<OpenAiImageEditResult> EditAsync(
        string apiKey, byte[] referenceJpeg, string prompt, string size, string quality,
        CancellationToken cancellationToken)
    {
        using var form = new MultipartFormDataContent();
        var image = new ByteArrayContent(referenceJpeg);
        image.Headers.ContentType = new MediaTypeHeaderValue("image/jpeg");
        form.Add(image, "image", "reference.jpg");
        form.Add(new StringContent(Model), "model");
        form.Add(new StringContent(prompt), "prompt");
        form.Add(new StringContent(size), "size");
        form.Add(new StringContent(quality), "quality");
        form.Add(new StringContent("png"), "output_format");
        // Asking for a single PNG is why only data[0] is read from the reply.
        form.Add(new StringContent("1"), "n");
        using var request = new HttpRequestMessage(HttpMethod.Post, EditEndpoint) { Content = form };
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", apiKey);

        HttpResponseMessage response;
        try { response = await Http.SendAsync(request, cancellationToken).ConfigureAwait(false); }
        catch (HttpRequestException ex)
        {
            throw new OpenAiImageEditException("OpenAI could not be reached. Check the connection and try again.", innerException: ex);
        }

        using (response)
        {
            // The body is read before the status is checked because error replies also carry JSON
            // with the API's message.
            var body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            JsonElement root;
            // A non-JSON body, even on an error status, is reported as unreadable rather than as a
            // refusal.
            try { root = JsonDocument.Parse(body).RootElement; }
            catch (JsonException ex)
            {
                throw new OpenAiImageEditException("OpenAI returned an unreadable response.", response.StatusCode, innerException: ex);
            }

            if (!response.IsSuccessStatusCode)
            {
                // Only the API's own message and code are shown; the body itself is not.
                string? code = null, message = null;
                // Fields are taken only when they have the expected kinds; otherwise the message
                // falls back to the reason phrase, e.g. a 429 with no error object reads "(429):
                // Too Many Requests".
                if (root.ValueKind == JsonValueKind.Object && root.TryGetProperty("error", out var error) && error.ValueKind == JsonValueKind.Object)
                {
                    if (error.TryGetProperty("code", out var c) && c.ValueKind == JsonValueKind.String) code = c.GetString();
                    if (error.TryGetProperty("message", out var m) && m.ValueKind == JsonValueKind.String) message = m.GetString();
                }
                throw new OpenAiImageEditException(
                    $"OpenAI refused the edit ({(int)response.StatusCode}): {message ?? response.ReasonPhrase}",
                    response.StatusCode, code);
            }

            // Success needs an object whose non-empty data array starts with a string b64_json;
            // any other shape is reported as no image.
            if (root.ValueKind != JsonValueKind.Object ||
                !root.TryGetProperty("data", out var data) || data.ValueKind != JsonValueKind.Array || data.GetArrayLength() == 0 ||
                !data[0].TryGetProperty("b64_json", out var encoded) || encoded.ValueKind != JsonValueKind.String)
            {
                throw new OpenAiImageEditException("OpenAI returned no image.", response.StatusCode);
            }

            byte[] png;
            try { png = Convert.FromBase64String(encoded.GetString()!); }
            catch (FormatException ex)
            {
                throw new OpenAiImageEditException("OpenAI returned an unreadable image.", response.StatusCode, innerException: ex);
            }
            // The result echoes the model, size and quality that were sent, not values read from
            // the reply.
            return new OpenAiImageEditResult(png, Model, size, quality);
        }
    }
}
