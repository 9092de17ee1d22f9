/*
 * Serves one blob route for a board. A malformed board id or hash answers 404 before any
 * authentication runs. Authentication then uses the request headers. After that, the code either
 * reads a stored blob (HEAD sends headers only, GET streams with range support) or stores an
 * upload once write rights pass. The lower-cased hash serves as both the storage key and the
 * quoted ETag.
 */
using Microsoft.Net.Http.Headers;

namespace NorveDor.Collaboration.Server;

internal static partial class CollaborationEndpoints
{
    /// <summary>
    /// HEAD/GET/PUT of a content-addressed board blob. The caller authenticates with the same
    /// invite, Pro claim and client id as its WebSocket hello, sent as X-InRef-* headers. PUT
    /// needs write rights and answers 201 for new content and 200 for content already stored.
    /// </summary>
    private static async Task BlobAsync(
        HttpContext context,
        string boardId,
        string sha256,
        CollaborationRequestAuthenticator authenticator,
        IBlobStore blobs,
        CollaborationServerOptions options)
    {
        if (!BoardIdRules.IsValid(boardId) || !FileBlobStore.IsValidHash(sha256))
        {
            context.Response.StatusCode = StatusCodes.Status404NotFound;
            return;
        }

        // Blob requests carry no display name, so an empty one is passed.
        var authentication = await authenticator.AuthenticateAsync(
            boardId,
            context.Request.Headers[InviteHeader].ToString(),
            context.Request.Headers[ProClaimHeader].ToString(),
            context.Request.Headers[ClientIdHeader].ToString(),
            string.Empty,
            context.RequestAborted).ConfigureAwait(false);
        if (!authentication.Succeeded)
        {
            context.Response.StatusCode = authentication.StatusCode;
            return;
        }

        var authorization = authentication.Authorization!;
        // Lower-casing makes an upper-case hex path address the same blob as its lower-case form.
        var hash = sha256.ToLowerInvariant();
        var entityTag = new EntityTagHeaderValue("\"" + hash + "\"");
        // Any method other than PUT takes this read branch, so it is answered like GET unless it
        // is HEAD.
        if (!HttpMethods.IsPut(context.Request.Method))
        {
            var path = blobs.GetPath(hash);
            if (path is null)
            {
                context.Response.StatusCode = StatusCodes.Status404NotFound;
                return;
            }
            if (HttpMethods.IsHead(context.Request.Method))
            {
                context.Response.ContentType = "application/octet-stream";
                context.Response.ContentLength = blobs.GetLength(hash);
                context.Response.Headers.ETag = entityTag.ToString();
                return;
            }
            await Results.File(path, "application/octet-stream", entityTag: entityTag, enableRangeProcessing: true)
                .ExecuteAsync(context).ConfigureAwait(false);
            return;
        }

        // Write rights are checked against the current time on each upload, not only when the
        // client authenticated.
        if (!authorization.CanWriteBlobs(DateTimeOffset.UtcNow))
        {
            context.Response.StatusCode = StatusCodes.Status403Forbidden;
            return;
        }
        try
        {
            // TryCommitMutation goes to the store as a callback. An InvalidDataException from the
            // store becomes a 400 carrying its message, and an UnauthorizedAccessException becomes
            // a 403.
            var result = await blobs.PutAsync(
                hash,
                context.Request.Body,
                options.MaximumBlobBytes,
                authorization.TryCommitMutation,
                context.RequestAborted).ConfigureAwait(false);
            context.Response.StatusCode = result.Created ? StatusCodes.Status201Created : StatusCodes.Status200OK;
            context.Response.Headers.ETag = entityTag.ToString();
        }
        catch (InvalidDataException exception)
        {
            await Results.BadRequest(new { error = exception.Message }).ExecuteAsync(context).ConfigureAwait(false);
        }
        catch (UnauthorizedAccessException)
        {
            context.Response.StatusCode = StatusCodes.Status403Forbidden;
        }
    }
}
