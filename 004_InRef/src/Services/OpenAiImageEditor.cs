using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;

namespace InRef.Services;

/// <summary>API-key precedence for OpenAI image editing. Environment wins; Windows credential storage is the fallback.</summary>
internal sealed record OpenAiApiKeyResolution(string? ApiKey, bool IsEnvironmentKey)
{
    /// <summary>Whether a non-empty credential is available for a direct client request.</summary>
    public bool HasKey => !string.IsNullOrWhiteSpace(ApiKey);

    private bool PrintMembers(StringBuilder builder)
    {
        builder.Append("ApiKey = ");
        // PrintMembers is overridden so that the record's ToString and logs never contain the key
        // itself.
        builder.Append(HasKey ? "[redacted]" : string.Empty);
        builder.Append(", IsEnvironmentKey = ");
        builder.Append(IsEnvironmentKey.ToString());
        builder.Append(", HasKey = ");
        builder.Append(HasKey.ToString());
        return true;
    }
}

/// <summary>
/// Stores an explicit OpenAI key under this app's current-user credential principal.
/// </summary>
internal sealed class OpenAiApiKeyStore
{
    internal const string CredentialTarget = "InCcq/ZwfeCI/MhsPhg/d9";

    private readonly WindowsCredentialSecretStore _credentials = new WindowsCredentialSecretStore();

    public OpenAiApiKeyResolution Resolve()
    {
        // A non-blank OPENAI_API_KEY wins even when a stored credential exists; surrounding
        // whitespace is removed.
        var environmentKey = Environment.GetEnvironmentVariable("OPENAI_API_KEY")?.Trim();
        if (!string.IsNullOrWhiteSpace(environmentKey))
        {
            return new OpenAiApiKeyResolution(environmentKey, true);
        }
        return new OpenAiApiKeyResolution(_credentials.Read(CredentialTarget)?.Trim(), false);
    }

    public void Save(string? apiKey) => _credentials.Write(CredentialTarget, Normalize(apiKey));

    private static string Normalize(string? apiKey)
    {
        var normalized = apiKey?.Trim() ?? string.Empty;
        // Blank keys and keys longer than 512 characters after trimming are rejected before
        // anything is written.
        if (string.IsNullOrWhiteSpace(normalized) || normalized.Length > 512)
        {
            throw new ArgumentException("Enter a valid OpenAI API key.", nameof(apiKey));
        }
        return normalized;
    }
}

/// <summary>A high-resolution PNG returned by an OpenAI image edit, with the request facts for auditability.</summary>
internal sealed record OpenAiImageEditResult(byte[] PngBytes, string Model, string Size, string Quality);

/// <summary>An actionable editor failure without exposing HTTP internals or secret-bearing response bodies.</summary>
internal sealed class OpenAiImageEditException : Exception
{
    public OpenAiImageEditException(
        string message,
        HttpStatusCode? statusCode = null,
        string? errorCode = null,
        Exception? innerException = null) : base(message, innerException)
    {
        StatusCode = statusCode;
        ErrorCode = errorCode;
    }

    public HttpStatusCode? StatusCode { get; }
    public string? ErrorCode { get; }
}
