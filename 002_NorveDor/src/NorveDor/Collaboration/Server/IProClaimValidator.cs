/*
 * Defines one asynchronous, cancellable call that maps a claim validation request to a result.
 * ValueTask lets implementations complete synchronously without allocating a Task.
 */
using System.Buffers.Binary;
using System.IO.Compression;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace NorveDor.Collaboration.Server;

public interface IProClaimValidator
{
    ValueTask<ProClaimValidationResult> ValidateAsync(ProClaimValidationRequest request, CancellationToken cancellationToken);
}
