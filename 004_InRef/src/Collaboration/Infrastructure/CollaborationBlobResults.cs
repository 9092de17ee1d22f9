/*
 * Results of blob HEAD and PUT requests, plus a read handle that owns an HTTP response together
 * with its content stream and exposes the headers the cache checks.
 */
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;

namespace InRef.Collaboration.Infrastructure;

public sealed record CollaborationBlobHeadResult(
    bool Exists,
    long? Length,
    string? ContentType,
    EntityTagHeaderValue? EntityTag);

public sealed record CollaborationBlobPutResult(
    HttpStatusCode StatusCode,
    bool Created,
    EntityTagHeaderValue? EntityTag);

public sealed class CollaborationBlobReadHandle : IDisposable, IAsyncDisposable
{
    private HttpResponseMessage? _response;

    /// <summary>
    /// Headers are read once here. Length is null without a Content-Length header, which
    /// ValidateRemoteLength accepts.
    /// </summary>
    internal CollaborationBlobReadHandle(HttpResponseMessage response, Stream content)
    {
        _response = response;
        Content = content;
        Length = response.Content.Headers.ContentLength;
        ContentType = response.Content.Headers.ContentType?.MediaType;
        EntityTag = response.Headers.ETag;
    }

    public Stream Content { get; }
    public long? Length { get; }
    public string? ContentType { get; }
    public EntityTagHeaderValue? EntityTag { get; }

    public void Dispose()
    {
        // Exchanging the response to null makes either dispose path run once; the stream is closed
        // before the response.
        if (Interlocked.Exchange(ref _response, null) is not { } response)
            return;

        Content.Dispose();
        response.Dispose();
    }

    public async ValueTask DisposeAsync()
    {
        if (Interlocked.Exchange(ref _response, null) is not { } response)
            return;

        if (Content is IAsyncDisposable asyncDisposable)
            await asyncDisposable.DisposeAsync().ConfigureAwait(false);
        else
            Content.Dispose();

        response.Dispose();
    }
}
