/*
 * HttpContent that streams a caller-supplied Stream into a request through a configurable copy
 * buffer. It reports a length only when one was given, and closes the source on dispose unless
 * told to leave it open.
 */
using System.IO;
using System.Net;
using System.Net.Http;

namespace InRef.Collaboration.Infrastructure;

internal sealed class CollaborationStreamingHttpContent : HttpContent
{
    private readonly Stream _source;
    private readonly long? _length;
    private readonly bool _leaveOpen;
    private readonly int _copyBufferBytes;

    public CollaborationStreamingHttpContent(
        Stream source,
        long? length,
        bool leaveOpen,
        int copyBufferBytes)
    {
        _source = source;
        _length = length;
        _leaveOpen = leaveOpen;
        _copyBufferBytes = copyBufferBytes;
    }

    /// <summary>
    /// Copies from the source's current position; the stream is not rewound first.
    /// </summary>
    protected override Task SerializeToStreamAsync(Stream stream, TransportContext? context) =>
        _source.CopyToAsync(stream, _copyBufferBytes);

    protected override Task SerializeToStreamAsync(
        Stream stream,
        TransportContext? context,
        CancellationToken cancellationToken) =>
        _source.CopyToAsync(stream, _copyBufferBytes, cancellationToken);

    /// <summary>
    /// With no length, the handler sends no Content-Length for this body.
    /// </summary>
    protected override bool TryComputeLength(out long length)
    {
        length = _length ?? 0;
        return _length is not null;
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing && !_leaveOpen)
            _source.Dispose();

        base.Dispose(disposing);
    }
}
